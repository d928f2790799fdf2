using Newtonsoft.Json;

namespace SmartPreviewService.Fetchers.iManage.Models
{
	/// <summary>
	/// Used to determine if client has been authenticated
	/// </summary>
	public class AppInformation
	{
		/// <summary>
		/// app_info property yielded by iManger API request
		/// </summary>
		[JsonProperty("data")]
		public AppInfoData AppInfoData { get; set; }

		/// <summary>
		/// Empty constructor that initializes AppInfoData
		/// </summary>
		public AppInformation()
		{
			// Created up front so AppInfoData is not null when the reply has no "data" member.
			this.AppInfoData = new AppInfoData();
		}
	}

	/// <summary>
	/// Models data property from app_info
	/// </summary>
	public class AppInfoData
	{
		/// <summary>
		/// Determines if user has been authenticated through iManage
		/// </summary>
		[JsonProperty("auth_status")]
		public string AuthStatus { get; set; }

		/// <summary>
		/// User info property
		/// </summary>
		[JsonProperty("user")]
		public UserInfo User { get; set; }

		/// <summary>
		/// Empty constructor that initializes UserInfo
		/// </summary>
		public AppInfoData()
		{
			// Created up front so User is not null when the reply has no "user" member.
			User = new UserInfo();
		}

	}

	/// <summary>
	/// Maps the "user" object of the app information reply.
	/// </summary>
	public class UserInfo
	{
		/// <summary>
		/// Customer Id used to determine server URL
		/// </summary>
		[JsonProperty("customer_id")]
		public string CustomerId { get; set; }
	}
}
