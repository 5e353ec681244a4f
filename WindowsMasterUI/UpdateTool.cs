namespace WindowsMasterUI;

using System.Windows.Forms;

public static class UpdateTool
{
  /// <summary>
  /// Returns true only when the "是" button is chosen; closing is disabled by AllowCancel, so one of
  /// the two buttons ends the dialog.
  /// </summary>
  public static bool onShowUpdateDialog(string title, string description)
  {
    var updateButtton = new TaskDialogButton("是", true, true);
    var cancelButtton = new TaskDialogButton("否", true, true);
    var bugDialog = new TaskDialogPage
    {
      Caption = title,
      Heading = description,
      AllowCancel = false,
      Buttons = { cancelButtton, updateButtton },
      DefaultButton = updateButtton
    };

    // Visual styles must be enabled, because TaskDialog requires the newer common controls.
    Application.EnableVisualStyles();
    var dResult = TaskDialog.ShowDialog(bugDialog);
    if (dResult == updateButtton)
    {
      return true;
    }
    return false;
  }
}
