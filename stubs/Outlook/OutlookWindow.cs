// Stand-in for Outlook: one window that builds the add-in's ribbon from GetCustomUI and the callbacks it names,
// and lets a mail be written in an Inspector or as an inline reply and sent.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

public class OutlookWindow : Form, IRibbonUI, IRibbonControl
{
    private readonly IRibbonExtensibility addIn = new MailBlocker.AddInRibbon();
    private readonly Outlook.Explorer explorer = new Outlook.Application().ActiveExplorer();
    private readonly FlowLayoutPanel ribbonGroup = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 90 };
    private readonly FlowLayoutPanel mailButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60 };
    private readonly XElement[] ribbonControls;
    private Outlook.Inspector inspector;

    [STAThread]
    public static void Main()
    {
        Application.Run(new OutlookWindow());
    }

    public OutlookWindow()
    {
        ClientSize = new Size(500, 360);
        AddMailButton("New Mail", () => Open(new Outlook.Inspector(new Outlook.MailItem()), null));
        AddMailButton("Reply", () => Open(null, new Outlook.MailItem()));
        AddMailButton("Send", Send);
        Controls.AddRange(new Control[] { new TextBox { Multiline = true, Dock = DockStyle.Fill }, ribbonGroup, mailButtons });
        XDocument customUI = XDocument.Parse(addIn.GetCustomUI("Microsoft.Outlook.Explorer"));
        ribbonControls = customUI.Descendants().Where(e => e.Attribute("onAction") != null).ToArray();
        Call(customUI.Root, "onLoad", this);
        Invalidate();
    }

    // The control that a callback is given: its Context is the Inspector, else the Explorer.
    public string Id { get; private set; }

    public object Context => (object)inspector ?? explorer;

    private void AddMailButton(string text, Action click)
    {
        Button button = new Button { Text = text };
        button.Click += (s, e) => click();
        mailButtons.Controls.Add(button);
    }

    private object Call(XElement element, string callback, params object[] args)
    {
        string name = (string)element.Attribute(callback);
        // One object serves as every control, and Id changes on each Call. Office instead passes
        // each control its own IRibbonControl.
        Id = (string)element.Attribute("id");
        return name == null ? null : addIn.GetType().GetMethod(name).Invoke(addIn, args);
    }

    private void Open(Outlook.Inspector newInspector, Outlook.MailItem inlineResponse)
    {
        explorer.CloseInlineResponse();
        inspector = newInspector;
        if (inlineResponse != null)
        {
            explorer.ShowInlineResponse(inlineResponse);
        }
        Invalidate();
    }

    private void Send()
    {
        Outlook.MailItem mail = (inspector == null ? explorer.ActiveInlineResponse : inspector.CurrentItem) as Outlook.MailItem;
        mail?.Send();
        if (mail?.Sent == true)
        {
            Open(null, null);
        }
        Text = mail == null ? "" : mail.Sent ? "The mail was sent." : "The mail was not sent.";
    }

    public new void Invalidate()
    {
        ribbonGroup.Controls.Clear();
        foreach (XElement element in ribbonControls)
        {
            CheckBox button = new CheckBox
            {
                Appearance = Appearance.Button,
                AutoCheck = element.Name.LocalName == "toggleButton",
                Text = (string)element.Attribute("label"),
                Image = (Image)Call(element, "getImage", this),
                Size = new Size(110, Equals(Call(element, "getSize", this), RibbonControlSize.RibbonControlSizeLarge) ? 80 : 30),
                Enabled = (bool?)Call(element, "getEnabled", this) ?? true,
                Checked = (bool?)Call(element, "getPressed", this) ?? false
            };
            button.Click += (s, e) => Call(element, "onAction", button.AutoCheck ? new object[] { this, button.Checked } : new object[] { this });
            ribbonGroup.Controls.Add(button);
        }
    }

    /// <summary>
    /// ControlID is ignored and the whole ribbon is rebuilt. Office re-queries only the named
    /// control's callbacks.
    /// </summary>
    public void InvalidateControl(string ControlID)
    {
        Invalidate();
    }
}
