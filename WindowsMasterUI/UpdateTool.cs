/*
 * Shows a modal two-button task dialog with the given caption and heading; it returns true only
 * when the default button is chosen, and cancelling by Escape or close is disabled.
 */
namespace WindowsMasterUI;

using System.Windows.Forms;

public static class UpdateTool
{
  public static bool onShowUpdateDialog(string title, string description)
  {
    var updateButton = new TaskDialogButton("是", true, true);
    var cancelButton = new TaskDialogButton("否", true, true);
    var updateDialog = new TaskDialogPage
    {
      Caption = title,
      Heading = description,
      AllowCancel = false,
      Buttons = { cancelButton, updateButton },
      DefaultButton = updateButton
    };

    // TaskDialog requires visual styles enabled before showing.
    Application.EnableVisualStyles();
    var result = TaskDialog.ShowDialog(updateDialog);
    if (result == updateButton)
    {
      return true;
    }
    return false;
  }
}
