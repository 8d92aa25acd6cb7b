using CALBEREL.Atlas.Helper;
using CALBEREL.Atlas.Log;
using System;
using System.Threading;

namespace CALBEREL.Atlas.Connection
{
  /// <summary>
  /// Helper class for calculation the waiting timespan if the server is overloaded.
  /// </summary>
  internal class ATClientConnectorTrafficShapingIndicator
  {
    private readonly ATConnectionInformationServiceClientCache m_serverInfoCache;

    internal ATClientConnectorTrafficShapingIndicator(ATConnectionInformationServiceClientCache a_serverInfoCache)
    {
      m_serverInfoCache = a_serverInfoCache;
    }

    /// <summary>
    /// Determines to wait for an 'server online' indicator of the live status service.
    /// </summary>
    /// <param name="a_serverLoginData">The server login data.</param>
    /// <param name="a_serverLiveInfo">The server live information.</param>
    internal TimeSpan GetWaitForServerOnlineTimeSpan(ATServerAddressData a_serverLoginData, out ATServerLiveInfo a_serverLiveInfo)
    {
      TimeSpan waitTimeSpan = TimeSpan.Zero;

      Uri liveInfoServiceUri = ATServerAddressHelper.CreateUri(a_serverLoginData.ServerAddress);

      a_serverLiveInfo = m_serverInfoCache.GetServerLiveInfo(liveInfoServiceUri);

      AtlasCltLog.Connection.TRACE("Server Live Info: '{0}' of server '{1}'", new object[] { a_serverLiveInfo, liveInfoServiceUri });

      // Only the Red state produces a wait. Every other state returns zero, meaning the client may
      // connect at once.
      if (a_serverLiveInfo.LiveState == ATServerLiveState.Red)
      {
        // A server-supplied wait time of zero means none was given, so the configured reconnect
        // interval is used instead.
        TimeSpan sleepTime = 0 != a_serverLiveInfo.WaitTimeInSeconds
                               ? TimeSpan.FromSeconds(a_serverLiveInfo.WaitTimeInSeconds)
                               : ATClientConnectionConfiguration.GetReconnectTimeIntervall();

        waitTimeSpan = sleepTime;

        return waitTimeSpan;
      }

      return waitTimeSpan;
    }

    /// <summary>
    /// Waits for the server is offline the traffic shaping indicator.
    /// This method is synchronous.
    /// </summary>
    /// <param name="a_serverLoginData">The server login data.</param>
    /// <param name="a_isCancel">Request for cancel from outside.</param>
    /// <param name="a_serverLiveInfo">The server live information.</param>
    /// <returns><c>true</c> if the query was successful, otherwise the return is <c>false</c>.</returns>
    internal bool WaitForServerOnline(ATServerAddressData a_serverLoginData, ref bool a_isCancel, out ATServerLiveInfo a_serverLiveInfo)
    {
      bool onlineIndicator = false;
      a_serverLiveInfo = null;

      Uri liveInfoServiceUri = ATServerAddressHelper.CreateUri(a_serverLoginData.ServerAddress);

      while (!onlineIndicator)
      {
        var serverLiveInfo = m_serverInfoCache.GetServerLiveInfo(liveInfoServiceUri);

        AtlasCltLog.Connection.TRACE("Server Live Info: '{0}' of server '{1}'", new object[] { serverLiveInfo, liveInfoServiceUri });

        // NotSpecified is treated as online, so a server that does not report a live state does
        // not block the connection.
        if (serverLiveInfo.LiveState == ATServerLiveState.Green || serverLiveInfo.LiveState == ATServerLiveState.NotSpecified)
        {
          onlineIndicator = true;
          return onlineIndicator;
        }

        if (serverLiveInfo.LiveState == ATServerLiveState.Red)
        {
          // When the Red state gives no wait time, the keep-alive interval is used as the polling
          // period.
          TimeSpan sleepTime = 0 != serverLiveInfo.WaitTimeInSeconds
                                 ? TimeSpan.FromSeconds(serverLiveInfo.WaitTimeInSeconds)
                                 : ATClientConnectionConfiguration.GetKeepAliveTimeIntervall();

          // Sleeps in one-second steps so a cancel request is noticed within about a second. The
          // loop starts at 0, so a 10 second wait sleeps 10 times, and a wait of one second or
          // less sleeps once before the next poll.
          for (int i = 0; i < sleepTime.TotalSeconds; i++)
          {
            // A cancel returns false, which callers cannot tell apart from the case where the
            // state could not be read.
            if (a_isCancel)
              return false;

            Thread.Sleep(1000);
          }
        }
        else
          // If we can't connect to the AT server, we stop polling
          // and try to connect
          break;
      }

      return onlineIndicator;
    }

    /// <summary>
    /// Determines whether the server is online.
    /// </summary>
    /// <param name="a_serverLoginData">The server login data.</param>
    /// <returns><c>true</c> if the server is online; otherwise, <c>false</c>.</returns>
    internal bool IsServerOnline(ATServerAddressData a_serverLoginData)
    {
      ATServerLiveInfo serverLiveInfo;
      return IsServerOnline(a_serverLoginData, out serverLiveInfo);
    }

    /// <summary>
    /// Determines whether the server is online.
    /// </summary>
    /// <param name="a_serverLoginData">The server login data.</param>
    /// <param name="a_serverLiveInfo">The server live information.</param>
    /// <returns><c>true</c> if the server is online; otherwise, <c>false</c>.</returns>
    internal bool IsServerOnline(ATServerAddressData a_serverLoginData, out ATServerLiveInfo a_serverLiveInfo)
    {
      Uri liveInfoServiceUri = ATServerAddressHelper.CreateUri(a_serverLoginData.ServerAddress);

      a_serverLiveInfo = m_serverInfoCache.GetServerLiveInfo(liveInfoServiceUri);

      // Unlike WaitForServerOnline, only Green counts as online here. NotSpecified returns false.
      return a_serverLiveInfo.LiveState == ATServerLiveState.Green;
    }

    /// <summary>
    /// Determines whether the server is online.
    /// </summary>
    /// <param name="a_serverAddress">The server address.</param>
    /// <returns><c>true</c> if the server is online; otherwise, <c>false</c>.</returns>
    internal bool IsServerOnline(string a_serverAddress)
    {
      Uri liveInfoServiceUri = ATServerAddressHelper.CreateUri(a_serverAddress);

      ATServerLiveInfo serverLiveInfo = m_serverInfoCache.GetServerLiveInfo(liveInfoServiceUri);

      return serverLiveInfo.LiveState == ATServerLiveState.Green;
    }
  }
}
