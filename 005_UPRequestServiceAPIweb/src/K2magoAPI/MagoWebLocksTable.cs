using System;
using System.Diagnostics;
using K2Data;
using Microsoft.Extensions.Logging;
using UPData;

namespace K2magoAPI
{
  /// <summary>
  /// Locks of records by table and key, kept in the UP_Locks table of the company's database: a key is held by one login
  /// (with its user, TB server, and the application and instance that took it) until that login unlocks it.
  /// </summary>
  public class MagoWebLocksTable
  {
    private string m_Application;
    private string m_Instance;
    private EventLog m_Log;
    private ILogger m_Logger;

    public MagoWebLocksTable(string Application, string Instance, EventLog Log, ILogger Logger, bool Verbose)
    {
      m_Application = Application;
      m_Instance = Instance;
      m_Log = Log;
      m_Logger = Logger;
    }

    /// <summary>
    /// Locks the key for the login unless another login holds it
    /// </summary>
    /// <param name="Locked">Whether the key is locked, by this login or another</param>
    /// <returns>Returns true when the login holds the lock</returns>
    public bool Lock(UPCompany Company, string User, string Table, string Key, string LoginKey, string Server, out bool Locked)
    {
      string Holder = null;
      Locked = false;
      try
      {
        UPDatabase.Execute(Company, "INSERT INTO [dbo].[UP_Locks] ([TableName], [LockKey], [Login], [LoginKey], [Server], [Application], [Instance]) " +
          "SELECT @TableName, @LockKey, @Login, @LoginKey, @Server, @Application, @Instance WHERE NOT EXISTS (SELECT * FROM [dbo].[UP_Locks] WHERE [TableName] = @TableName AND [LockKey] = @LockKey); " +
          "SELECT [LoginKey] FROM [dbo].[UP_Locks] WHERE [TableName] = @TableName AND [LockKey] = @LockKey", Reader => Holder = Reader.GetString(0),
          "@TableName", Table, "@LockKey", Key, "@Login", User, "@LoginKey", LoginKey, "@Server", Server, "@Application", m_Application, "@Instance", m_Instance);
        Locked = Holder != null;
        if (Holder == LoginKey)
          return true;
        K2ServiceLog.LogInformation(m_Log, m_Logger, GetType().Name, "Lock", Table + " " + Key + " of " + Company.name + " is locked by another login.");
      }
      catch (Exception exception)
      {
        K2ServiceLog.LogException(m_Log, m_Logger, GetType().Name, "Lock", exception);
      }
      return false;
    }

    public void Unlock(UPCompany Company, string User, string Table, string Key, string LoginKey)
    {
      try
      {
        UPDatabase.Execute(Company, "DELETE FROM [dbo].[UP_Locks] WHERE [TableName] = @TableName AND [LockKey] = @LockKey AND [Login] = @Login AND [LoginKey] = @LoginKey", null,
          "@TableName", Table, "@LockKey", Key, "@Login", User, "@LoginKey", LoginKey);
      }
      catch (Exception exception)
      {
        K2ServiceLog.LogException(m_Log, m_Logger, GetType().Name, "Unlock", exception);
      }
    }
  }
}
