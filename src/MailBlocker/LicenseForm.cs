/*
 * Shows a small window where the user types a licence key and presses Activate, or Enter through
 * AcceptButton. The key is then checked with the web API for the add-in's product type. An
 * accepted key writes an auth value under the current user's registry key and closes the form. A
 * refused key or any failure keeps the form open and shows a message box.
 */
using System;
using System.Windows.Forms;
using LicenseapiAppspotCom.Apis.OnHoldApi.v1;
using LicenseapiAppspotCom.Apis.OnHoldApi.v1.Data;

using Microsoft.Win32;

namespace MailBlocker
{
    public class LicenseForm : Form
    {
        private TextBox licenseKeyBox = new TextBox();
        private Button activateButton = new Button();

        public LicenseForm()
        {
            Text = "PelreMex AddIn - License";
            ClientSize = new System.Drawing.Size(300, 70);
            licenseKeyBox.SetBounds(10, 10, 280, 20);
            activateButton.SetBounds(210, 38, 80, 24);
            activateButton.Text = "Activate";
            activateButton.Click += onActivateButton;
            AcceptButton = activateButton;
            Controls.Add(licenseKeyBox);
            Controls.Add(activateButton);
        }

        private void onActivateButton(object sender, EventArgs e)
        {
            try
            {
                // Each click builds a new service, so the current ONHOLD_API_URI is used. Execute
                // blocks the UI thread until the server answers.
                MyBean result = new OnHoldApiService(new Google.Apis.Services.BaseClientService.Initializer { ApplicationName = "On Hold WS" }).CheckLicense(AddInRibbon.productType, licenseKeyBox.Text).Execute();
                // Only the exact string "true" is accepted. A null result throws here and is
                // reported by the catch below.
                if (result.Data == "true")
                {
                    Registry.CurrentUser.CreateSubKey("Software\\PelreMex\\On Hold Mail").SetValue("auth", 1);
                    Close();
                }
                else
                {
                    MessageBox.Show("The license key is not valid.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error while checking the license:" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
