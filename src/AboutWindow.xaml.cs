using System.Windows;
using Fenlavia.Desktop.Shared;

namespace Fenlavia.Desktop;

public partial class AboutWindow : Window
{
    private enum DocTab
    {
        Fenlavia,
        ThirdParty,
    }

    private DocTab _tab;

    public AboutWindow()
    {
        InitializeComponent();
        // The hint set here relies on _tab still being its default Fenlavia; ShowTab then sets it
        // explicitly.
        ApplyLanguage();
        ShowTab(DocTab.Fenlavia);
    }

    private void ApplyLanguage()
    {
        Ui.SetWindowTitle(this, Ui.T("about.title"));
        HeaderText.Text = Ui.T("about.header");
        CreditLine.Text = Ui.T("credit");
        SummaryText.Text = Ui.T("about.summary");
        TabFenlaviaButton.Content = Ui.T("about.tabFenlavia");
        TabThirdPartyButton.Content = Ui.T("about.tabThirdParty");
        CloseButton.Content = Ui.T("about.close");
        // The hint depends on the current tab, so re-applying the language keeps the hint matched
        // to the open tab.
        UpdateDocHint();
    }

    private void UpdateDocHint()
    {
        DocHintText.Text = _tab == DocTab.Fenlavia
            ? Ui.T("about.hintFenlavia")
            : Ui.T("about.hintThirdParty");
    }

    private void ShowTab(DocTab tab)
    {
        _tab = tab;
        UpdateDocHint();
        // The third-party tab shows the notices and the MIT text together, split by a horizontal
        // rule.
        BodyText.Text = tab == DocTab.Fenlavia
            ? LicenseTexts.FenlaviaLicense
            : LicenseTexts.ThirdPartyNotices + "\n\n---\n\n" + LicenseTexts.ThirdPartyMit;
        // Bold marks the active tab; exactly one button is SemiBold at a time.
        TabFenlaviaButton.FontWeight = tab == DocTab.Fenlavia
            ? FontWeights.SemiBold
            : FontWeights.Normal;
        TabThirdPartyButton.FontWeight = tab == DocTab.ThirdParty
            ? FontWeights.SemiBold
            : FontWeights.Normal;
    }

    private void TabFenlaviaButton_Click(object sender, RoutedEventArgs e) =>
        ShowTab(DocTab.Fenlavia);

    private void TabThirdPartyButton_Click(object sender, RoutedEventArgs e) =>
        ShowTab(DocTab.ThirdParty);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
