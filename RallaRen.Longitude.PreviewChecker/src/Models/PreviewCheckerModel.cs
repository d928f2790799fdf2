/*
 * Main view model holding the document URI to check, the search option, the latest result (status
 * and references) and the status text. Every scalar setter raises PropertyChanged.
 * CommandStartSearch listens for DocumentUri and IsSearchRunning to enable itself, and it writes
 * Status, References, IsSearchRunning and StatusMessage back through the Dispatcher passed to the
 * constructor.
 */
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.Commands;

namespace RallaRen.Longitude.PreviewChecker.Models
{
    public class PreviewCheckerModel : ModelBase
    {
        #region Fileds
        private string m_DocumentUri;
        private bool m_FindAllReferences;
        private DocumentStatus m_Status;
        private bool m_IsSearchRunning;
        private string m_StatusMessage;
        #endregion

        #region Properties
        public string DocumentUri
        {
            get { return m_DocumentUri; }
            set
            {
                m_DocumentUri = value;
                OnPropertyChanged("DocumentUri");
            }
        }

        public DocumentStatus Status
        {
            get { return m_Status; }
            set
            {
                m_Status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// The search command changes this collection in place; replacing it through the public
        /// setter raises no change notification.
        /// </summary>
        public ObservableCollection<DocumentReference> References { get; set; }

        public ICommand StartSearchCommand { get; private set; }
        public ICommand AboutCommand { get; private set; }

        public bool IsSearchRunning
        {
            get { return m_IsSearchRunning; }
            set
            {
                m_IsSearchRunning = value;
                OnPropertyChanged("IsSearchRunning");
            }
        }

        public string StatusMessage
        {
            get { return m_StatusMessage; }
            set
            {
                m_StatusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        public bool FindAllReferences
        {
            get { return m_FindAllReferences; }
            set
            {
                m_FindAllReferences = value;
                OnPropertyChanged("FindAllReferences");
            }
        }
        #endregion

        public PreviewCheckerModel(Dispatcher dispatcher) : base(dispatcher)
        {
            // Fields are set directly here, so no PropertyChanged fires during construction;
            // NotFound is the status shown before any search.
            m_Status = DocumentStatus.NotFound;
            m_StatusMessage = "Preview Checker initialized";
            References = new ObservableCollection<DocumentReference>();
            // DocumentUri is still null when the command is created, so CanExecuteBase returns
            // false and the command starts disabled.
            StartSearchCommand = new CommandStartSearch(this);
            AboutCommand = new CommandOpenAboutWindow();
        }
    }
}
