using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using MailBlocker;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;
using Xunit;

// The add-in's callbacks, called as the Outlook stand-in calls them; the test is their ribbon and control.
public class AddInRibbonTests : IRibbonUI, IRibbonControl
{
    /// <summary>
    /// Port 18080 must be free. The update test's error case uses 18081 instead, where nothing
    /// listens.
    /// </summary>
    private const string Server = "http://localhost:18080/onHoldApi/v1/";
    private const string Hold = "This message is currently on hold";
    /// <summary>
    /// One temporary file is shared by all tests. The update test rewrites it before each case, and
    /// the server rereads it on every request.
    /// </summary>
    private static readonly string Releases = Path.GetTempFileName();
    private readonly AddInRibbon addIn = new AddInRibbon();
    private readonly List<string> shown = new List<string>();
    private int invalidated;

    static AddInRibbonTests()
    {
        // The static constructor runs once, so one server serves every test. IsBackground lets the
        // process exit despite the server's endless loop, and the sleep gives the listener time to
        // start.
        new Thread(() => OnHoldApiServer.Main(new[] { Server, Releases })) { IsBackground = true }.Start();
        Thread.Sleep(1000);
    }

    public AddInRibbonTests()
    {
        // Passing false tolerates a missing key, so no auth or tdate value survives from an
        // earlier test.
        Registry.CurrentUser.CreateSubKey("Software").DeleteSubKeyTree("PelreMex", false);
        Environment.SetEnvironmentVariable("ONHOLD_API_URI", Server);
        // The add-in is handed this as its ribbon, so every Invalidate or InvalidateControl call
        // it makes increments invalidated.
        addIn.Ribbon_Load(this);
    }

    /// <summary>
    /// Every callback is told it comes from blockButton, whatever the test calls.
    /// </summary>
    public string Id => "blockButton";

    public object Context { get; private set; }

    void IRibbonUI.Invalidate() => invalidated++;

    void IRibbonUI.InvalidateControl(string ControlID) => invalidated++;

    // Runs action, pumping messages until count message boxes are answered; other open forms go to onForm.
    private string Dialogs(DialogResult answer, int count, Action action, Action<Form> onForm = null)
    {
        // Gives this thread a Windows Forms context, so work posted to it runs in the DoEvents
        // loop below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        shown.Clear();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
                // The box is found by its window class name and its text is read from a private
                // field by reflection, so this depends on that WinForms implementation's
                // internals.
                Form box = forms.FirstOrDefault(form => form.GetType().Name == "MessageBoxForm");
                if (box == null)
                {
                    // With no box open, every open form goes to onForm on each 50 ms tick, so
                    // onForm must tolerate repeated calls for the same form.
                    Array.ForEach(forms, form => onForm?.Invoke(form));
                }
                else if (box.DialogResult == DialogResult.None)
                {
                    shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            action();
            // Waits up to 20 seconds for count boxes. With count 0 the loop is skipped, so only
            // boxes shown during action are returned.
            for (DateTime end = DateTime.Now.AddSeconds(20); shown.Count < count && DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
        }
        // The texts are joined by newlines, which the update test's patterns match across.
        return string.Join("\n", shown);
    }

    [Fact]
    public void RibbonCallbacksAreTheAddInsAndItsImagesLoad()
    {
        XElement[] elements = XDocument.Parse(addIn.GetCustomUI("")).Descendants().ToArray();
        Assert.Equal(3, elements.Attributes("onAction").Count());
        Assert.All(elements.Attributes().Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")), callback => Assert.NotNull(typeof(AddInRibbon).GetMethod(callback.Value)));
        Assert.All(elements.Attributes("getImage"), image => Assert.NotNull(typeof(AddInRibbon).GetMethod(image.Value).Invoke(addIn, new object[] { this })));
    }

    [Fact]
    public void HeldMailInAnInspectorIsNotSentUntilReleased()
    {
        Outlook.MailItem mail = new Outlook.MailItem();
        Context = new Outlook.Inspector(mail);
        // Pressing the toggle with this Inspector as Context is expected to hold its mail.
        addIn.onBlockButton(this, true);
        Assert.True(addIn.getPressed(this));
        Outlook.Explorer explorer = new Outlook.Application().ActiveExplorer();
        explorer.ShowInlineResponse(new Outlook.MailItem());
        Context = explorer;
        // Releasing an unrelated inline reply and sending it must not release the held mail.
        addIn.onBlockButton(this, false);
        ((Outlook.MailItem)explorer.ActiveInlineResponse).Send();
        // This is a new Inspector over the same mail, so the hold must follow the MailItem rather
        // than the Inspector.
        Context = new Outlook.Inspector(mail);
        // OK answers the single hold message. Sent stays false, so Cancel was left true.
        Assert.StartsWith(Hold, Dialogs(DialogResult.OK, 1, mail.Send));
        Assert.False(mail.Sent);
        addIn.onBlockButton(this, false);
        // After release, sending shows no box and goes through.
        Assert.Empty(Dialogs(DialogResult.OK, 0, mail.Send));
        Assert.True(mail.Sent);
    }

    [Fact]
    public void HeldInlineReplyIsNotSentAndItsEventsRefreshTheRibbon()
    {
        Outlook.Explorer explorer = new Outlook.Application().ActiveExplorer();
        Outlook.MailItem mail = new Outlook.MailItem();
        // The explorer is one static instance, so its inline response and subscribed handlers
        // carry over between tests.
        explorer.ShowInlineResponse(mail);
        Context = explorer;
        addIn.onBlockButton(this, true);
        Assert.StartsWith(Hold, Dialogs(DialogResult.OK, 1, mail.Send));
        explorer.CloseInlineResponse();
        Assert.False(mail.Sent);
        // invalidated counts every refresh since Ribbon_Load in the constructor, so any added
        // refresh on this path changes the expected 2.
        Assert.Equal(2, invalidated);
    }

    [Fact]
    public void ExpiredTrialShowsTheTrialMessageAndHoldsNothing()
    {
        // The trial start, 62 days back, is written in the current culture's date format and is
        // expected to count as expired.
        Registry.CurrentUser.CreateSubKey("Software\\PelreMex\\On Hold Mail").SetValue("tdate", DateTime.Now.AddDays(-62).ToString());
        Outlook.MailItem mail = new Outlook.MailItem();
        Context = new Outlook.Inspector(mail);
        Assert.StartsWith("The trial is expired", Dialogs(DialogResult.OK, 1, () => addIn.onBlockButton(this, true)));
        // Because the press held nothing, the send shows no box and succeeds.
        Assert.Empty(Dialogs(DialogResult.OK, 0, mail.Send));
        Assert.True(mail.Sent);
    }

    /// <summary>
    /// 1.01 counts as new for ONHOLD and 1.00 does not, and another product's line is ignored.
    /// Answering Yes with a non-http link expects a second message, and a null release means no
    /// server at all.
    /// </summary>
    [Theory]
    [InlineData("ONHOLD 1.01 http://localhost/a.zip", DialogResult.No, "^There is a new version")]
    [InlineData("ONHOLD 1.00 http://localhost/a.zip", DialogResult.OK, "^There is no update")]
    [InlineData("OTHER 1.01 http://localhost/a.zip", DialogResult.OK, "^There is no update")]
    [InlineData("ONHOLD 1.01 ftp://localhost/a.zip", DialogResult.Yes, "^There is a new version.*\nThe download link is not valid")]
    [InlineData(null, DialogResult.OK, "^Error while checking for update:")]
    public void UpdateCheckAnswersFromTheServer(string release, DialogResult answer, string messages)
    {
        // A null release writes an empty file, and the client is pointed at port 18081, so the
        // request itself fails.
        File.WriteAllText(Releases, release);
        Environment.SetEnvironmentVariable("ONHOLD_API_URI", release == null ? "http://localhost:18081/" : Server);
        // Only Yes is expected to bring a second box, so two messages are awaited in that case.
        Assert.Matches(messages, Dialogs(answer, answer == DialogResult.Yes ? 2 : 1, () => addIn.onUpdateButton(this)));
    }

    [Fact]
    public void RefusedLicenseKeyLeavesTheAddInUnlicensed()
    {
        // On the first ticks onForm fills the key and clicks Activate. Once the refusal box has
        // been recorded, it closes the form.
        Dialogs(DialogResult.OK, 1, () => addIn.onLicenseButton(this), form =>
        {
            TextBox licenseKeyBox = form.Controls.OfType<TextBox>().Single();
            if (shown.Count > 0)
            {
                form.Close();
            }
            else if (licenseKeyBox.Text == "")
            {
                licenseKeyBox.Text = "ABCD-1234";
                // Only an empty box is filled, so the repeated ticks click just once. BeginInvoke
                // runs the click after this tick returns.
                form.BeginInvoke((Action)form.Controls.OfType<Button>().Single().PerformClick);
            }
        });
        Assert.Equal("The license key is not valid.", shown.Single());
        // After the refusal the controls are still reported enabled, and exactly one invalidation
        // has been counted.
        Assert.True(addIn.enableControl(this));
        Assert.Equal(1, invalidated);
    }
}
