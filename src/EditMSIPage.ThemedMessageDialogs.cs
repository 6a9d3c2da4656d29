using System.Windows;
using System.Windows.Controls;
using SwiftPack;

namespace SwiftPack.Views
{
    public partial class EditMSIPage : Page
    {
        // ========== THEMED DIALOGS (no native MessageBox) ==========

        private MessageBoxResult AskSaveDiscardCancel(string text, string caption)
        {
            // A null or empty caption falls back to the product name, which is passed both to the
            // window and to its shell.
            string title = string.IsNullOrEmpty(caption) ? "SwiftPack Studio" : caption;

            var win = BuildNewDialog(title);
            var (_, content, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);

            int row = 0;
            // The message fills row 0 and the spacer row 1, leaving row at 2, where the icon
            // (column 0) and the buttons (column 1) share one row.
            NdAddRow(content, row++, "Warning", text, lblFg, boxBg, boxBdr, valFg, false);
            NdAddSpacer(content, row++, 8d);

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decisionIcon = NdDecisionIcon();
            Grid.SetRow(decisionIcon, row); Grid.SetColumn(decisionIcon, 0);
            content.Children.Add(decisionIcon);

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Stays Cancel if the window is closed by any means other than one of the three
            // buttons.
            var result = MessageBoxResult.Cancel;
            var buttons = NdMakeButtons(btnStyle,
                ("✔ Save", () => { result = MessageBoxResult.Yes; win.Close(); }),
                ("✕ No", () => { result = MessageBoxResult.No; win.Close(); }),
                ("Cancel", () => { result = MessageBoxResult.Cancel; win.Close(); }));
            Grid.SetRow(buttons, row); Grid.SetColumn(buttons, 1);
            content.Children.Add(buttons);

            // ShowDialog blocks until a closure calls Close, so result is settled by the time it
            // is returned.
            win.ShowDialog();
            return result;
        }

        private MessageBoxResult MstMessage(string text, string caption, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            string title = string.IsNullOrEmpty(caption) ? "SwiftPack Studio" : caption;
            // The icon decides the label only for Warning or Error. Otherwise the buttons decide
            // it, e.g. Information with OKCancel shows "Status".
            string kindLabel = icon == MessageBoxImage.Warning ? "Warning"
                             : icon == MessageBoxImage.Error ? "Error"
                             : (buttons == MessageBoxButton.YesNo ? "Action" : "Status");

            var win = BuildNewDialog(title);
            var (_, content, boxBg, boxBdr, lblFg, valFg, btnStyle) = BuildNewDialogShell(win, title);

            int row = 0;
            NdAddRow(content, row++, kindLabel, text, lblFg, boxBg, boxBdr, valFg, false);
            NdAddSpacer(content, row++, 8d);

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var decisionIcon = NdDecisionIcon();
            Grid.SetRow(decisionIcon, row); Grid.SetColumn(decisionIcon, 0);
            content.Children.Add(decisionIcon);

            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // These defaults cover dismissal without a click: YesNo gives No, OKCancel gives
            // Cancel, any other value gives OK.
            MessageBoxResult result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No
                                     : buttons == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel
                                     : MessageBoxResult.OK;

            System.Windows.Controls.Primitives.UniformGrid btns;
            // Only OKCancel and YesNo get two buttons; every other value, YesNoCancel included,
            // gets a single Close button that reports OK.
            if (buttons == MessageBoxButton.OKCancel)
                btns = NdMakeButtons(btnStyle,
                    ("✔ OK", () => { result = MessageBoxResult.OK; win.Close(); }),
                    ("✕ Cancel", () => { result = MessageBoxResult.Cancel; win.Close(); }));
            else if (buttons == MessageBoxButton.YesNo)
                btns = NdMakeButtons(btnStyle,
                    ("✔ Yes", () => { result = MessageBoxResult.Yes; win.Close(); }),
                    ("✕ No", () => { result = MessageBoxResult.No; win.Close(); }));
            else
                btns = NdMakeButtons(btnStyle,
                    ("✕ Close", () => { result = MessageBoxResult.OK; win.Close(); }));
            Grid.SetRow(btns, row); Grid.SetColumn(btns, 1);
            content.Children.Add(btns);

            // Returns the default chosen above unless a button closure replaced it.
            win.ShowDialog();
            return result;
        }
    }
}
