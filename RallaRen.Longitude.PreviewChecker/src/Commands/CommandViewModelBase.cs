namespace RallaRen.Longitude.PreviewChecker.Commands
{
    /// <summary>
    /// Base class for Commands which require a ViewModel.
    /// </summary>
    /// <typeparam name="T">ViewModel class</typeparam>
    public abstract class CommandViewModelBase<T> : CommandBase where T : class
    {
        #region Fields
        T viewModel;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the CommandViewModelBase class.
        /// </summary>
        /// <param name="viewModel">ViewModel for the Command.</param>
        protected CommandViewModelBase(T viewModel)
        {
            // Derived constructors read ViewModel immediately, so a non-null model is required.
            this.viewModel = viewModel;
        }
        #endregion

        #region ViewModel Property
        /// <summary>
        /// Gets the ViewModel for the Command.
        /// </summary>
        public T ViewModel
        {
            get { return viewModel; }
        }
        #endregion

        #region Execute Method
        /// <summary>
        /// Executes the command if it can be executed.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        public sealed override void Execute(object parameter)
        {
            // Checks the cached flag, so a direct Execute call is ignored while the command is
            // disabled, even if the caller skipped CanExecute.
            if (CanExecuteCommand)
            {
                OnExecute(parameter);
            }
        }

        /// <summary>
        /// Force derived classes to implement the OnExecute
        /// method who can verify the parameter.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        protected abstract void OnExecute(object parameter);
        #endregion
    }
}
