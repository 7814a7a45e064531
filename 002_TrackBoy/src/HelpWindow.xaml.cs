/*
 * Window whose key handler closes it on Escape and ignores every other key.
 */
using System.Windows;
using System.Windows.Input;

namespace TrackBoy;

public partial class HelpWindow : Window {
  public HelpWindow() => InitializeComponent();
  private void HelpWindow_PreviewKeyDown(object sender, KeyEventArgs e) {
    if (e.Key == Key.Escape) {
      this.Close();
    }
  }
}
