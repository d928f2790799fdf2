/*
 * Command that is always enabled and opens the About window modally; Execute blocks until that
 * dialog is closed.
 */
namespace RallaRen.Longitude.PreviewChecker.Commands
{
    public class CommandOpenAboutWindow : CommandBase
    {
        public CommandOpenAboutWindow()
        {
            CanExecuteCommand = true;
        }
        public override void Execute(object parameter)
        {
            var aboutDialog = new AboutWindow();
            aboutDialog.ShowDialog();
        }
    }
}
