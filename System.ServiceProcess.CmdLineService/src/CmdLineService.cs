using System;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace System.ServiceProcess
{
 
    public abstract class CmdLineService<T> : ServiceBase, ICmdLineStarter where T : new()
    {
        abstract public string ServiceName { get; }
        private int nbRestartRequested = 0;
        /// <summary> parameters for the service </summary>
        private class CmdLineServiceParameters
        {
            // default values
            private const int DefaultRetrynumberauthorized = 3;
            private const int DefaultLoglevelrequired = 1;
            private static readonly String DefaultCategory = string.Empty;

            #region members //////////////////////////////////////////////

            /// <summary> attributes : def value </summary>
            private int _retryNumberAuthorized;
            /// <summary> logLevel for the inner trace</summary>
            private int _logLevelRequired;
            /// <summary> channel for the trace </summary>
            private TraceSwitch _traceSwitch;
            /// <summary> the category if the trace</summary>
            private string _traceCategory;

            /// <summary> retryNumber accessor </summary>
            public int RetryNumberAuthorized { get { return this._retryNumberAuthorized; } }
            /// <summary> level trace accessor </summary>
            public TraceSwitch TraceSwitch { get { return this._traceSwitch; } }
            /// <summary> tarceCategory accessor </summary>
            public string TraceCategory { get { return this._traceCategory; } }

            #endregion members //////////////////////////////////////////

            public CmdLineServiceParameters()
            {
                this.UpdateConf();
            }

            /// <summary>
            /// update from configuration file, called by ctor
            /// </summary>
            public void UpdateConf()
            {
                //default init
                this._retryNumberAuthorized = DefaultRetrynumberauthorized;
                this._logLevelRequired = DefaultLoglevelrequired;
                // The switch is built with the default level first, so a missing logLevelRequired
                // key leaves it at 1, which is Error.
                this._traceSwitch = new System.Diagnostics.TraceSwitch("CmdLineSwitch", "inner TraceSwitch") { Level =  (TraceLevel)_logLevelRequired };
                this._traceCategory = DefaultCategory;

                // browsing of all keyvalues
                foreach (string sKey in ConfigurationManager.AppSettings)
                {
                    // varialbes to store str value temporarely
                    string strValue;
                    // Keys not listed below are ignored, so other settings can live in the same
                    // appSettings section.
                    switch (sKey)
                    {
                        //retrx when a rror
                        case "CmdLineService.retryNumberAuthorized":
                            strValue = ConfigurationManager.AppSettings[sKey];
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                // TryParse writes 0 to the field when it fails, so the default is
                                // put back afterwards. A value of 0 or below means no restart is
                                // ever allowed.
                                if (!Int32.TryParse(strValue, out _retryNumberAuthorized))
                                {
                                    _retryNumberAuthorized = DefaultRetrynumberauthorized;
                                }
                            }
                            break;

                        //control the for the trace
                        case "CmdLineService.logLevelRequired":
                            strValue = ConfigurationManager.AppSettings[sKey];
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                // Like the retry count, an unparsable level falls back to 1. The
                                // level is applied to the switch only when this key is present.
                                if (!Int32.TryParse(strValue, out _logLevelRequired))
                                {
                                    _logLevelRequired = DefaultLoglevelrequired;
                                }
                            }
                            // The number is cast to TraceLevel without a range check: 0 means Off,
                            // 1 Error, 2 Warning, 3 Info and 4 Verbose.
                            this._traceSwitch.Level = (TraceLevel) _logLevelRequired;
                            break;

                        //control the for the trace
                        case "CmdLineService.traceCategory":
                            strValue = ConfigurationManager.AppSettings[sKey];
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                // An empty value keeps the empty default, and the trace is then
                                // written without a category.
                                _traceCategory = strValue;
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
        }
        /// <summary> parameterController </summary>
        private CmdLineServiceParameters myParameters = new CmdLineServiceParameters();
        /// <summary>
        /// The counter starts dated today, so restarts made on the first day are counted against
        /// the limit.
        /// </summary>
        private DateTime dtLastRetry = DateTime.Now.Date;
        /// <summary> WCF endpoint that handled by the service </summary>
        private static readonly T _refObject;
        /// <summary> WCF Service singleton static object </summary>
        public ServiceHost MyServiceHost { get; private set; }

        /// <summary> default host is Singleton  </summary>
        public virtual ServiceHost SingletonServiceHost { get { return new ServiceHost(CmdLineService<T>._refObject); } }

        /// <summary> used for non Singleton objects </summary>
        public virtual ServiceHost GenericServiceHost { get { return new ServiceHost(typeof(T)); } }

        /// <summary>  help for static constructor declaration </summary>
        static CmdLineService()
        {
            // Set static Property (Instanciation)
            if (_refObject == null)
            {
                // T is built once per closed generic type, before any instance is used. All hosts
                // of that CmdLineService<T> share this one object across restarts.
                _refObject = new T();
            }
        }
        protected void StartHosting()
        {
            TraceInfo(System.Diagnostics.TraceLevel.Verbose, "StartHosting");
            // An already opened host is left alone, so calling this twice does not reopen it. Any
            // other existing host is torn down first, whatever its state.
            if ((MyServiceHost == null) ||
                (MyServiceHost.State != CommunicationState.Opened))
            {
                if (MyServiceHost != null)
                {
                    // stop the previus service host
                    this.StopHosting();
                }
                try
                {
                    if (Attribute.IsDefined(typeof(T), typeof(ServiceBehaviorAttribute)))
                    {
                        ServiceBehaviorAttribute behavAttribute = (ServiceBehaviorAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(ServiceBehaviorAttribute));
                        // only Singleton managment for now 
                        MyServiceHost = (behavAttribute.InstanceContextMode == InstanceContextMode.Single) ? SingletonServiceHost : GenericServiceHost;
                    }
                    else
                    {
                        MyServiceHost = GenericServiceHost;
                    }
                    // Open ServiceHost singleton
                    MyServiceHost.Open();
                    // Faulted is subscribed only after Open succeeds, so a failure during Open is
                    // handled by the catch below, not by the fault handler.
                    MyServiceHost.Faulted += MyServiceHostFaulted;
                }
                catch (Exception err)
                {
                    // The host is cleared so the restart path does not try to stop a host that
                    // never opened.
                    MyServiceHost = null;
                    if (err.InnerException != null)
                    {
                        this.TraceInfo(TraceLevel.Error, string.Format("Err = {0}\r\nInnerErr = {1}", err.Message, err.InnerException.Message));
                    }
                    else
                    {
                        this.TraceInfo(TraceLevel.Error, string.Format("Err = {0}", err.Message));
                    }
                    // A failed open goes back through the restart counter, and that restart calls
                    // StartHosting again. The daily limit is what ends this loop: after
                    // RetryNumberAuthorized failed attempts, TryAutoRestart throws instead of
                    // recursing.
                    this.TryAutoRestart();
                }
            }
        }
        protected void StopHosting()
        {
            this.TraceInfo(TraceLevel.Verbose, "StopHosting");
            if (MyServiceHost != null)
            {
                // the normal closing
                if (MyServiceHost.State != CommunicationState.Closed)
                {
                    // A faulted host cannot be closed gracefully, so it is aborted. A host in any
                    // other state that is not yet closed gets a normal Close.
                    if (MyServiceHost.State == CommunicationState.Faulted)
                    {
                        MyServiceHost.Abort();
                    }
                    else
                    {
                        // close the service
                        MyServiceHost.Close();
                    }
                }
                // The reference is cleared even if the host was already closed, so the next
                // StartHosting always builds a fresh host.
                MyServiceHost = null;
            }
        }
        protected void ReStartHosting()
        {
            this.TraceInfo(TraceLevel.Verbose, "ReStartHosting");
            // close the service 
            this.StopHosting();
            this.StartHosting();
        }

        /// <summary> trace when error </summary>
        /// <param name="sender">objet source</param>
        /// <param name="e">info error</param>
        protected void MyServiceHostFaulted(object sender, EventArgs e)
        {
            this.TraceInfo(System.Diagnostics.TraceLevel.Warning, string.Format("Object {0} enterred in Faulted status\r\nerrInfo : {1}", _refObject, e));
            this.TryAutoRestart();
        }

        /// <summary>
        /// print or not in the trace
        /// </summary>
        /// <param name="lvlTrace">level for the trace</param>
        /// <param name="raisonDuBug">raison duTrak</param>
        protected void TraceInfo(TraceLevel lvlTrace, string raisonDuBug)
        {
            // verify if a valid TraceSwitch is passed
            if ((this.myParameters.TraceSwitch.Level > TraceLevel.Off) && (this.myParameters.TraceSwitch.Level >= lvlTrace))
            {
                StringBuilder sb = new StringBuilder("CmdLineService : ");

                // This only picks a label. Off never gets here, because the check above filters it
                // out.
                switch (lvlTrace)
                {
                    case TraceLevel.Error:
                        sb.Append("Error : ");
                        break;

                    case TraceLevel.Info:
                        sb.Append("Information : ");
                        break;

                    case TraceLevel.Verbose:
                        sb.Append("Note : ");
                        break;

                    case TraceLevel.Warning:
                        sb.Append("Warning : ");
                        break;
                }

                sb.Append(raisonDuBug);
                // print without a category or with if it exists
                if (string.IsNullOrEmpty(this.myParameters.TraceCategory))
                {
                    // Trace.WriteLine receives the StringBuilder as an object, so its text is
                    // written through ToString.
                    System.Diagnostics.Trace.WriteLine(sb);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(sb, this.myParameters.TraceCategory);
                }
            }
        }

        /// <summary>
        /// automatic restart of service when an error occurs
        /// </summary>
        protected void TryAutoRestart()
        {
            // first control if the current day is different of the last retry day
            if (this.dtLastRetry < DateTime.Now.Date)
            {
                // The day rollover resets the counter, so the restart limit applies per calendar
                // day. With the default of 3, a fourth fault on the same day throws, while the
                // first fault on the next day starts counting again from 1.
                lock (this)
                {
                    this.dtLastRetry = DateTime.Now.Date;
                    this.nbRestartRequested = 0;
                }
            }

            // control the numbers of restart in the day
            if (this.nbRestartRequested < this.myParameters.RetryNumberAuthorized)
            {
                // increment the numbers of retry request
                this.nbRestartRequested++;
                this.TraceInfo(TraceLevel.Info, string.Format("restarting WCF service #{0}", this.nbRestartRequested));
                // re start service
                this.ReStartHosting();
            }
            else
            {
                // cannont relaunch the the server, value of retryNumberAuthorized overcome
                this.TraceInfo(TraceLevel.Error, "Max threshold of restarts overcome :\r\nTo change it, please modify the 'CmdLineService.retryNumberAuthorized' key in your configuration file");
                // in this case the err is raised in order to stop the application
                throw new CmdLineException("Cannot reconnect the server, check log for mode details");
            }
        }

        #region ICmdLineStarter Membres

        public void CmdStart(string[] args)
        {
            this.TraceInfo(TraceLevel.Info, "Starting the service...");
            // The console path calls the same OnStart and OnStop that the service manager would
            // call, so both modes run identical startup code.
            this.OnStart(args);
        }

        public void CmdStop()
        {
            this.TraceInfo(TraceLevel.Info, "Ending the service...");
            this.OnStop();
        }

        #endregion ICmdLineStarter Membres
    }

    #region EXCEPTIONS /////////////////////////////////////////

    /// <summary> exception for the createnncements </summary>
    [global::System.Serializable]
    public class CmdLineException : Exception
    {
        public CmdLineException() { }
        public CmdLineException(string message) : base(message) { }
        public CmdLineException(string message, Exception inner) : base(message, inner) { }
        protected CmdLineException(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    #endregion EXCEPTIONS /////////////////////////////////////////

    public static class ProgHelper
    {
        public static void DoWork(ServiceBase[] servicesToRun, string[] args)
        {
            bool isCmdMode = false;
            foreach (string param in args)
            {
                // if any commnad (<c> or <command>)passed in command line, established the command mode (for debug)...
                if (param.ToLower() == "/c" || param.ToLower() == "/command")
                {
                    isCmdMode = true;
                    break;
                }
            }

            // Run
            if (isCmdMode) // command mode
            {
                foreach (ServiceBase serv in servicesToRun)
                {
                    // Services that do not implement ICmdLineStarter are skipped in console mode.
                    ICmdLineStarter service = serv as ICmdLineStarter;
                    if (service != null)
                    {
                        service.CmdStart(args);
                    }
                }
                // for the endService
                string lineExit = "Click on keyboard to leave...";
                Console.WriteLine(lineExit);
                // The process stays up, with its hosts open, until a key is pressed. Only then are
                // the services stopped.
                Console.ReadKey();
            }
            else
            {
                // In service mode this call blocks until the service manager stops the services.
                // The shutdown loop below then runs only in console mode.
                ServiceBase.Run(servicesToRun);
            }

            // end Run
            if (isCmdMode) // command mode
            {
                foreach (ServiceBase servBase in servicesToRun)
                {
                    ICmdLineStarter service = servBase as ICmdLineStarter;
                    if (service != null)
                    {
                        service.CmdStop();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mehtod for the service installation
    /// </summary>
    public class ProjectInstallerHelper : Installer
    {
        private System.ComponentModel.IContainer components;
        ///<summary>
        /// Specify svc1 to use with the service
        ///</summary>
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller svcMonServiceInstaller;
        private string _mServiceName = "";
        private string _mDisplayName = "";

        /// <summary>
        /// Both names must be set before the installer runs. They become the installed service's
        /// name and display name, and the name is used again to start the service.
        /// </summary>
        public ProjectInstallerHelper(string serviceName, string displayName)
        {
            _mServiceName = serviceName;
            _mDisplayName = displayName;
            InitializeComponent();

            //init
            this.svcMonServiceInstaller.DisplayName = _mDisplayName;
            this.svcMonServiceInstaller.ServiceName = _mServiceName;
        }


        /// <summary>
        /// This runs after installation and starts the service. Any failure is rethrown, so the
        /// installation reports the error.
        /// </summary>
        private void ProjectInstallerAfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                // start the service
                //Instantiate a service with the ServiceName of the service to start
                ServiceController servicePoller = new ServiceController(_mServiceName);
                servicePoller.DisplayName = _mDisplayName;
                //Start the service
                servicePoller.Start();
                string status = servicePoller.Status.ToString();
            }
            catch (Exception ex)
            {
                string strError = "FAILED\r\n" + ex.Message;
                throw;
            }
        }

        protected string Username
        {
            get { return serviceProcessInstaller1.Username; }
        }

        /// <summary>
        /// releases the components of the installer
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.svcMonServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // svcMonServiceInstaller
            // 
            this.svcMonServiceInstaller.Description = "Smart Previews implementation of SharePoint Content Enrichment Web Service for prev" +
    "iew generation.";
            this.svcMonServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstallerHelper
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.svcMonServiceInstaller,
            this.serviceProcessInstaller1});

            // add an event to start the service after its installation.
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstallerAfterInstall);
        }
    }

    internal interface ICmdLineStarter
    {
        void CmdStart(string[] args);

        void CmdStop();
    }
}
