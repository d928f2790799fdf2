using System;
using System.Windows.Input;

namespace RallaRen.Longitude.PreviewChecker.Commands
{
    /// <summary>
    /// A command whose availability is the cached CanExecuteCommand flag; setting it tells the bound
    /// controls to ask again.
    /// </summary>
    public abstract class CommandBase : ICommand
    {
        private bool m_CanExecuteCommand;

        public event EventHandler CanExecuteChanged;

        public bool CanExecuteCommand
        {
            get { return m_CanExecuteCommand; }
            protected set
            {
                m_CanExecuteCommand = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteCommand;
        }

        public abstract void Execute(object parameter);
    }
}
