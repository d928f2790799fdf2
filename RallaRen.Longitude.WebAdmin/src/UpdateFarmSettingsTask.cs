using log4net;




public class UpdateFarmSettingsTask: IBusinessTransaction
{
  /// <summary>
  /// Arguments are stored unchecked. Start dereferences both farms, and uses the creator only when
  /// the farm has no local import server.
  /// </summary>
  public UpdateFarmSettingsTask(
    global::RallaRen.Longitude.Administration.Farm farmToUpdate,
    global::RallaRen.Longitude.Administration.Farm newSettings, 
    global::RallaRen.Longitude.Administration.ILocalImportServerCreator localImportServerCreator
  )
  {
    m_FarmToUpdate = farmToUpdate;
    m_NewSettings = newSettings;
    m_LocalImportServerCreator = localImportServerCreator;
  }

  public void Start()
  {
    m_Log.Debug("Started.");

    //We need to load the configuration for this farm with the actual version 
    //of the actual farm prior to updating the settings
    m_FarmToUpdate.LoadConfiguration(m_NewSettings.SearchServiceType);
    m_FarmToUpdate.UpdateSettings(m_NewSettings);
    
    //for legacy purposes, assume that the local server can provide the
    //server if was created from the 1.2 farm
    if (!m_FarmToUpdate.HasLocalImportServer)
    {
      global::RallaRen.Longitude.Administration.FarmManager.JoinFarm(m_FarmToUpdate, 
        m_LocalImportServerCreator);
    }

    m_Log.Debug("Completed successfully.");
  }
  
  /// <summary>
  /// Nothing is undone, so settings already applied by Start stay in place if a later step fails.
  /// </summary>
  public void Rollback()
  {
    m_Log.Debug("Rollback called.");
    //Intentionally do nothing
  }


  private static readonly ILog m_Log = LogManager.GetLogger(typeof(UpdateFarmSettingsTask));
  private global::RallaRen.Longitude.Administration.Farm m_NewSettings = null;
  private global::RallaRen.Longitude.Administration.Farm m_FarmToUpdate = null;
  private global::RallaRen.Longitude.Administration.ILocalImportServerCreator m_LocalImportServerCreator;
}
