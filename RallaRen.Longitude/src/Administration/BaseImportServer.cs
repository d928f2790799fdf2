/*
 * Abstract base for a server object. It stores name, order, admin URL, CPU usage, service id and
 * mode in public settable properties that its constructors fill. Status reporting and the start,
 * delayed start, stop and recycle operations are left to subclasses.
 */
namespace RallaRen.Longitude.Administration
{
	public abstract class BaseImportServer
	{
		public abstract ServerStatus Status { get; }
		
		public const int UnknownOrder = -1;

		protected BaseImportServer(string name, int order, string adminUrl, float cpuUsage, ImportServerMode mode)
		{
			this.Name = name;
			this.Order = order;
			this.AdminUrl = adminUrl;
			this.CpuUsage = cpuUsage;
            this.ServerMode = mode;
		}

		/// <summary>
		/// Chains to the shorter constructor first and then sets ServiceId. Using the shorter
		/// constructor alone leaves ServiceId at 0.
		/// </summary>
		protected BaseImportServer(string name, int order, string adminUrl, float cpuUsage, int serviceId, ImportServerMode mode) :
			this(name, order, adminUrl, cpuUsage, mode)
		{
			this.ServiceId = serviceId;
		}

		public string Name
		{
			set;
			get;
		}

		public int Order
		{
			set;
			get;
		}

		public string AdminUrl
		{
			get;
			set;
		}
	
		public int ServiceId
		{
			get;
			set;
		}

		public float CpuUsage
		{
			set;
			get;
		}

        public ImportServerMode ServerMode
        {
            set;
            get;
        }

        public abstract void Start();
        public abstract void StartWithDelay(int msecDelay);

        public abstract void Stop(bool removePendingDocuments);

        public abstract void Recycle();
        public abstract void Recycle(int delay);
    }
}
