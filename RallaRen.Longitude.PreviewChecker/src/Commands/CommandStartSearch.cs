/*
 * Command that starts a document status search for the model's DocumentUri on a new thread and
 * writes the outcome back to the model. One DocumentSearchManager per command, built from the
 * configured FastProxy logs path, reports through its ResultFound and Message events. The handlers
 * apply the updates on the model's Dispatcher, because the events can arrive off the UI thread.
 * IsSearchRunning acts as a lock: OnExecute sets it, which disables the command through
 * PropertyChanged, and the result handler clears it to enable the command again.
 */
using System;
using RallaRen.Longitude.PreviewChecker.BLL;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.Properties;
using RallaRen.Longitude.PreviewChecker.Models;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;

namespace RallaRen.Longitude.PreviewChecker.Commands
{
    public class CommandStartSearch : CommandViewModelBase<PreviewCheckerModel>
    {
        #region Fileds
        DocumentSearchManager m_SearchManager;
        #endregion
        #region Constructors
        public CommandStartSearch(PreviewCheckerModel viewModel)
            : base(viewModel)
        {
            m_SearchManager = new DocumentSearchManager(Settings.Default.FastProxyLogsPath);
            m_SearchManager.ResultFound +=new EventHandler<DocumentResultNotificationEventArgs>(SearchResultFound);
            m_SearchManager.Message += new EventHandler<DocumentResultNotificationEventArgs>(SearchManagerMessage);
            CanExecuteCommand = CanExecuteBase();
            ViewModel.PropertyChanged += new PropertyChangedEventHandler(ViewModel_PropertyChanged);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only DocumentUri and IsSearchRunning feed CanExecuteBase, so only changes to these
            // two properties refresh the enabled state.
            if (    string.Compare(e.PropertyName,"DocumentUri",true) == 0 
                ||  string.Compare(e.PropertyName, "IsSearchRunning", true) == 0)
            {
                CanExecuteCommand = CanExecuteBase();
            }
        }
        #endregion

        #region Methods
        private bool CanExecuteBase()
        { 
            return  !ViewModel.IsSearchRunning 
                &&  ViewModel.DocumentUri != null
                &&  ViewModel.DocumentUri.Trim().Length > 0 
                &&  Uri.IsWellFormedUriString(Uri.EscapeUriString(ViewModel.DocumentUri),UriKind.Absolute);
        }

        protected override void OnExecute(object parameter)
        {
            ViewModel.StatusMessage = "Starting search";
            ViewModel.IsSearchRunning = true;
            // FindAllReferences is copied into the request now, so toggling it while the search
            // runs does not affect this search.
            DocumentSearchRequest request = new DocumentSearchRequest(ViewModel.DocumentUri){FindAllReferences = ViewModel.FindAllReferences};
            Thread searchThread = new Thread(() => { m_SearchManager.GetDocumentStatus(request); });
            searchThread.Start();
        }

        void SearchResultFound(object sender, DocumentResultNotificationEventArgs e)
        {
            // Invoke is synchronous, so the search thread waits until the UI thread has applied
            // the result.
            ViewModel.Dispatcher.Invoke(DispatcherPriority.DataBind, new ThreadStart(() => 
            {
                var result = e.SearchResult;
                ViewModel.Status = result.Status;
                // Each result replaces the whole reference list rather than adding to it.
                ViewModel.References.Clear();
                foreach (var reference in result.References)
                {
                    ViewModel.References.Add(reference);
                }
                ViewModel.IsSearchRunning = false;
                ViewModel.StatusMessage = "Search finished";
            }));
        }

        void SearchManagerMessage(object sender, DocumentResultNotificationEventArgs e)
        {
            // Null or empty messages are dropped before any dispatcher call.
            if (string.IsNullOrEmpty(e.Message))
                return;
            ViewModel.Dispatcher.Invoke(DispatcherPriority.DataBind, new ThreadStart(() =>
            {
                ViewModel.StatusMessage = e.Message;
            }));
        }
        #endregion
    }
}
