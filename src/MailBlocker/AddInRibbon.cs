/*
 * An Outlook ribbon add-in lets the user mark a draft mail as on hold, and then cancels any
 * attempt to send it. A toggle button stores its state in a yes/no user property on the mail, and
 * a Send handler attached to that mail reads the property back. Both the toggle and the send check
 * run only while the product is active. The product is active when a registry flag marks it
 * licensed or when a trial date kept in the registry has not passed. The ribbon also offers a
 * license dialog and an update check against a web API. Ribbon invalidation after explorer
 * inline-response events and after the license dialog makes Office query the callbacks again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Office = Microsoft.Office.Core;
using LicenseapiAppspotCom.Apis.OnHoldApi.v1;
using LicenseapiAppspotCom.Apis.OnHoldApi.v1.Data;

using Microsoft.Win32;

using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Runtime.InteropServices; 
using System.Reflection;

namespace MailBlocker
{
    [ComVisible(true)]
    public class AddInRibbon : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Name of the Outlook user property that holds the on-hold flag on each mail.
        /// </summary>
        private string pressedKey = "com.memento.mailBlockedPressed";

        private string errorMessage = "This message is currently on hold: you can't send it.";
        private string titleMessage = "PelreMex AddIn - On Hold Message";

        /// <summary>
        /// The mail from the last inspector toggle. ItemSendEventHandler reads it because the Send
        /// event passes no item.
        /// </summary>
        private Outlook.MailItem mailItem;

        /// <summary>
        /// Registry value name for the license flag, which is a DWORD where 1 means licensed and 0
        /// means not.
        /// </summary>
        private string licenseKey = "auth";
        private int licenseKeyFalse = 0;
        private int licenseKeyTrue = 1;

        private string trialKey = "tdate";
        /// <summary>
        /// Trial length in days, added to the stored first-use date to get the expiry date.
        /// </summary>
        private double trialLenght = 61;

        private string trialErrorMessage = "The trial is expired, purchase a license to continue using this addin.";

        private static string productVersion = "1.00";
        public static string productType = "ONHOLD";

        private Office.IRibbonUI ribbon;
        private Outlook.Explorer explorer;

        public AddInRibbon()
        {
        }

        /// <summary>
        /// Send handler for mails toggled in an inspector window. It sets Cancel, which stops the
        /// send, when the stored mail's flag is true.
        /// </summary>
        private void ItemSendEventHandler(ref bool Cancel)
        {
            if (!isProductActive(false))
            {
                return;
            }

            if (mailItem != null)
            {
                Outlook.ItemProperties itemProps = mailItem.ItemProperties;
                Outlook.ItemProperty prop = itemProps[pressedKey];

                if (Convert.ToBoolean(prop.Value))
                {
                    MessageBox.Show(errorMessage, titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Cancel = true;
                }
            }
        }



        public System.Drawing.Bitmap getImages(Office.IRibbonControl control)
        {
            return Properties.Resources.BlockIcon;
        }

        /// <summary>
        /// Toggle-button callback. When the product is inactive, invalidating the control makes
        /// Office call getPressed again, so the button falls back to the mail's stored state.
        /// </summary>
        public void onBlockButton(Office.IRibbonControl control, bool pressed)
        {
            if (!isProductActive(true))
            {
                ribbon.InvalidateControl(control.Id);
                return;
            }

            Outlook.MailItem mail = getMail(control);
            if (mail == null)
            {
                return;
            }

            // The property is absent only on the first toggle of a given mail, so the Send handler
            // is attached once per mail and not on every press.
            Outlook.ItemProperty prop = mail.ItemProperties[pressedKey];
            if (prop == null)
            {
                prop = mail.ItemProperties.Add(pressedKey, Outlook.OlUserPropertyType.olYesNo);
                // An inspector mail is kept in the field for its handler. An inline reply is
                // looked up again at send time instead.
                if (control.Context is Outlook.Inspector)
                {
                    mailItem = mail;
                    ((Outlook.ItemEvents_10_Event)mail).Send += ItemSendEventHandler;
                }
                else
                {
                    ((Outlook.ItemEvents_10_Event)mail).Send += ItemSendEventHandlerInline;
                }
            }
            // Writes the button state onto the mail, where the Send handlers read it.
            prop.Value = pressed;
        }

        /// <summary>
        /// Returns false when there is no mail in context or the mail has never been toggled.
        /// </summary>
        public bool getPressed(Office.IRibbonControl control)
        {
            Outlook.MailItem mail = getMail(control);
            Outlook.ItemProperty prop = mail == null ? null : mail.ItemProperties[pressedKey];
            return prop != null && Convert.ToBoolean(prop.Value);
        }

        private Outlook.MailItem getMail(Office.IRibbonControl control)
        {
            Outlook.Inspector inspector = control.Context as Outlook.Inspector;
            Outlook.Explorer currentExplorer = control.Context as Outlook.Explorer;
            // Uses the inspector's current item, or else the explorer's inline reply. The result
            // is null for any other context or for a non-mail item, because of the as cast.
            return (inspector != null ? inspector.CurrentItem : currentExplorer?.ActiveInlineResponse) as Outlook.MailItem;
        }

        public Office.RibbonControlSize getButtonSize(Office.IRibbonControl control)
        {
            return RibbonControlSize.RibbonControlSizeLarge;
        }

        /// <summary>
        /// Send handler for inline replies. It finds the reply through the active explorer at send
        /// time and cancels the send when the reply's flag is true.
        /// </summary>
        private void ItemSendEventHandlerInline(ref bool Cancel)
        {
            if (!isProductActive(false))
            {
                return;
            }
                // A fresh Application reference is created here and released in the finally block,
                // together with the explorer and the reply.
                Outlook.Application application = new Outlook.Application();
                Outlook.Explorer currentExplorer = null;
		Outlook.MailItem inlineResponse = null;

		try
		{
			currentExplorer = application.ActiveExplorer();
			// Reads ActiveInlineResponse through late-bound reflection. The result is null when no
			// reply is open or the reply is not a mail, and the method then returns without
			// cancelling.
			inlineResponse = currentExplorer.GetType().InvokeMember("ActiveInlineResponse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, currentExplorer, null) as Outlook.MailItem;
			if (inlineResponse == null) return;

                        if (inlineResponse != null)
                        {
                            Outlook.ItemProperties itemProps = inlineResponse.ItemProperties;
                            Outlook.ItemProperty prop = itemProps[pressedKey];

                            if (Convert.ToBoolean(prop.Value))
                            {
                                MessageBox.Show(errorMessage, titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Cancel = true;
                            }
                        }
		}
		catch (Exception) { }
		finally
		{
			// Each COM reference obtained in this method is released whether the check succeeded,
			// returned early or threw. Exceptions are swallowed, so the send then goes ahead.
			if (inlineResponse != null) Marshal.ReleaseComObject(inlineResponse);

			if (currentExplorer != null) Marshal.ReleaseComObject(currentExplorer);

			Marshal.ReleaseComObject(application);
		}
        }

        /// <summary>
        /// Invalidating the whole ribbon when an inline reply opens or closes makes Office query
        /// getPressed and the other callbacks for the new context.
        /// </summary>
        void MyExplorer_InlineResponse_Event(Object Item)
        {
            ribbon.Invalidate();
        }

        void MyExplorer_InlineResponseClose_Event()
        {
            ribbon.Invalidate();
        }

        public System.Drawing.Bitmap getLicenseImage(Office.IRibbonControl control)
        {
            return Properties.Resources.Lock_Base_3;
        }

        public System.Drawing.Bitmap getUpdateImage(Office.IRibbonControl control)
        {
            return Properties.Resources.Update_Base_2;
        }

        /// <summary>
        /// Keeps the license button enabled only while the product is unlicensed.
        /// </summary>
        public bool enableControl(Office.IRibbonControl control)
        {
            return !checkLicense();
        }

        public void onLicenseButton(Office.IRibbonControl control)
        {
            LicenseForm licenseForm = new LicenseForm();
            licenseForm.ShowDialog();
            // Re-evaluates enableControl after the modal dialog closes, so a license entered there
            // disables the button.
            ribbon.Invalidate();
        }
        public void onUpdateButton(Office.IRibbonControl control)
        {
            checkUpdateService();
        }

        /// <summary>
        /// Checks the license first and then the trial. The error box is shown only when the caller
        /// asks for it: the toggle asks, the send handlers don't.
        /// </summary>
        public bool isProductActive(bool showError)
        {

            if (checkLicense())
            {
                return true;
            }
            if (checkTrial())
            {
                return true;
            }

            if (showError)
            {
                MessageBox.Show(trialErrorMessage, titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;

        }

        /// <summary>
        /// Makes sure the add-in's registry key path under HKCU\Software exists. If the final
        /// subkey has to be created, it starts with the license flag set to 0. The method returns
        /// true only when the flag reads exactly 1.
        /// </summary>
        public bool checkLicense()
        {
            RegistryKey parentKey = Registry.CurrentUser.OpenSubKey("Software", true);
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software", true);

            myKey = parentKey.OpenSubKey("PelreMex", true);

            if (myKey == null)
            {
                parentKey.CreateSubKey("PelreMex");
                parentKey = parentKey.OpenSubKey("PelreMex", true);

                myKey = parentKey.OpenSubKey("PelreMex", true);
            }
            else
            {
                parentKey = parentKey.OpenSubKey("PelreMex", true);
            }

            // From here on, parentKey and myKey both point into the same parent. myKey only
            // reports whether the final subkey already exists.
            myKey = parentKey.OpenSubKey("On Hold Mail", true);

            if (myKey == null)
            {
                parentKey.CreateSubKey("On Hold Mail");
                parentKey = parentKey.OpenSubKey("On Hold Mail", true);

                parentKey.SetValue(licenseKey, licenseKeyFalse);
            }
            else
            {
                parentKey = parentKey.OpenSubKey("On Hold Mail", true);
            }

            // The cast expects a DWORD value. A missing value defaults to 0, so it counts as
            // unlicensed.
            int authValue = (int)parentKey.GetValue(licenseKey, licenseKeyFalse);
            if (authValue == licenseKeyTrue)
            {
                return true;
            }
            else
            {
                return false;
            }


        }

        /// <summary>
        /// Returns true while the expiry date is less than one whole day in the past.
        /// </summary>
        public bool checkTrial()
        {
            // Calling this first creates the trial date on first use, before getTrialDays reads
            // it.
            getTrialStart();
            if (getTrialDays() < 0)
            {
                return false;
            }  
            else
            {
                return true;
            }
        }

        public double getTrialDays()
        {
            DateTime trialStart = getTrialStart();
            // Despite its name, trialStart holds the expiry date. For example, 10 days after first
            // use this gives 51. Half a day past expiry, -0.5 truncates to 0, so the trial still
            // counts as active. A full day past expiry gives -1, and the trial has ended.
            return Math.Truncate((trialStart - DateTime.Now).TotalDays);
        }

        /// <summary>
        /// Reads the stored first-use date, writing the current time on first use, and returns that
        /// date plus the trial length.
        /// </summary>
        public DateTime getTrialStart()
        {
            RegistryKey parentKey = Registry.CurrentUser.OpenSubKey("Software", true);
            RegistryKey myKey = Registry.CurrentUser.OpenSubKey("Software", true);

            myKey = parentKey.OpenSubKey("PelreMex", true);

            if (myKey == null)
            {
                parentKey.CreateSubKey("PelreMex");
                parentKey = parentKey.OpenSubKey("PelreMex", true);

                myKey = parentKey.OpenSubKey("PelreMex", true);
            }
            else
            {
                parentKey = parentKey.OpenSubKey("PelreMex", true);
            }

            myKey = parentKey.OpenSubKey("On Hold Mail", true);

            if (myKey == null)
            {
                parentKey.CreateSubKey("On Hold Mail");
                parentKey = parentKey.OpenSubKey("On Hold Mail", true);

                // SetValue stores a DateTime as its string form, which is why the value is read
                // back with DateTime.Parse.
                parentKey.SetValue(trialKey, DateTime.Now);
            }
            else
            {
                parentKey = parentKey.OpenSubKey("On Hold Mail", true);

                // Covers a key that exists without a date, for example one that checkLicense
                // created first.
                if(myKey.GetValue(trialKey) == null)
                {
                    myKey.SetValue(trialKey, DateTime.Now);
                }

            }

            // Parsing uses the current culture, the same one whose format the date was written in.
            DateTime start = DateTime.Parse((string)parentKey.GetValue(trialKey));
            start = start.AddDays(trialLenght);


            return start;
        }

        /// <summary>
        /// An async void method, so every failure has to be caught and reported inside it. The
        /// service is expected to return a list of the latest version string followed by its
        /// download URL.
        /// </summary>
        private async void checkUpdateService()
        {
            var cts = new System.Threading.CancellationTokenSource();
            Google.Apis.Services.BaseClientService.Initializer initializer = new Google.Apis.Services.BaseClientService.Initializer();
            initializer.ApplicationName = "On Hold WS";

            var apiService = new OnHoldApiService(initializer);

            try
            {

                StringListBean result = await apiService.CheckUpdateVersion(productType).ExecuteAsync(cts.Token);
                result.Data.ToString();
                List<string> latestRelease = result.Data.ToList();
                // An empty list, or an empty first entry, means there is no update. A list with
                // only one entry makes ElementAt(1) throw, and the catch reports that as an error.
                if (latestRelease.Count() != 0 && !latestRelease.ElementAt(0).Equals(""))
                {
                    String latestVersion = latestRelease.ElementAt(0);
                    String url = latestRelease.ElementAt(1);

                    // Versions are compared as integers after their dots and commas are removed.
                    // For example, "1.10" becomes 110, which is greater than 100 from "1.00", so
                    // the user is asked to download.
                    latestVersion = latestVersion.Replace(".", "").Replace(",", "");
                    String currentVersion = productVersion.Replace(".", "").Replace(",", "");

                    int latestVersionNumber = Convert.ToInt32(latestVersion);
                    int currentVersionNumber = Convert.ToInt32(currentVersion);
                    if (latestVersionNumber > currentVersionNumber)
                    {
                        DialogResult answer = MessageBox.Show("There is a new version available! Do you want to download it?", titleMessage, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (answer == DialogResult.Yes)
                        {
                            Uri downloadUri;
                            // Only an absolute http or https URL is opened in the default browser.
                            if (Uri.TryCreate(url, UriKind.Absolute, out downloadUri)
                                && (downloadUri.Scheme == Uri.UriSchemeHttps || downloadUri.Scheme == Uri.UriSchemeHttp))
                            {
                                System.Diagnostics.Process.Start(downloadUri.AbsoluteUri);
                            }
                            else
                            {
                                MessageBox.Show("The download link is not valid.", titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }else
                    {
                        MessageBox.Show("There is no update available at this moment.", titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show("There is no update available at this moment.", titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error while checking for update:" + e.Message, titleMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
           
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Returns the ribbon XML from the embedded resource whose name matches the one given here,
        /// ignoring case.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("MailBlocker.AddInRibbon.xml");
        }

        #endregion

        #region Ribbon Callbacks

        /// <summary>
        /// Keeps the ribbon so later callbacks can invalidate it. The explorer is held in a field,
        /// which keeps the inline-response subscriptions attached to a live reference.
        /// </summary>
        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
            explorer = new Outlook.Application().ActiveExplorer();
            explorer.InlineResponse += MyExplorer_InlineResponse_Event;
            explorer.InlineResponseClose += MyExplorer_InlineResponseClose_Event;
        }

        #endregion

        #region Helpers

        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {


                // Resource names are compared ordinally and without regard to case.
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (System.IO.StreamReader resourceReader = new System.IO.StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            // Returns null when no embedded resource has the requested name.
            return null;
        }

        #endregion
    }


}
