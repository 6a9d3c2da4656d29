/*
 * Small dialog that shows the folder path given to its constructor, can be dragged by its title
 * bar, and closes on its button.
 */
using System.Windows;
using System.Windows.Input;

namespace SwiftPack.Views;

public partial class NoFilesInFolderDialog : Window
{
    public NoFilesInFolderDialog(string folderPath)
    {
        InitializeComponent();
        TxtFolderPath.Text = folderPath;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
