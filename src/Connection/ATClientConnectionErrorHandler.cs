/*
 * Decides whether a failed remote call should restart the client connection, and starts that
 * restart away from the calling thread. CheckException acts only on a TimeoutException from a
 * method that does not carry the config attribute with SuppressConnectionResetOnError set. The
 * restart runs on a worker task. A volatile flag, checked again inside a lock, lets only one reset
 * start, and later ones are skipped until ResetInitiatedFlag clears it. A reset that starts within
 * 30 seconds of the previous one passes a 30 second wait to RestartAsync.
 */
using CALBEREL.Atlas.Helper;
using CALBEREL.Atlas.Log;
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Linq;
using System.Security;
using System.Threading.Tasks;


namespace CALBEREL.Atlas.Connection
{
  /// <summary>
  /// Handles the client connection error.
  /// </summary>
  internal class ATClientConnectionErrorHandler : IATClientConnectionErrorHandler
  {
    public ATClientConnectionErrorHandler(ATClientConnector a_clientConnector)
    {
      m_clientConnector = a_clientConnector;
    }

    /// <summary>
    /// Checks the exception for connection reset, if relevant.
    /// </summary>
    /// <param name="a_exception">The exception.</param>
    /// <param name="a_methodCall">The method call.</param>
    public void CheckException(Exception a_exception, IMethodCallMessage a_methodCall)
    {
      if (IsExceptionRelevant(a_exception) && IsMethodRelevant(a_methodCall))
      {
        AtlasCltLog.Connection.WARNING("Reconnect caused by the following method: {0} following exception occured: {1} ", new object[] { a_methodCall.MethodName, a_exception });
        ResetConnection(a_exception);
      }
    }

    /// <summary>
    /// Resets the flag for initializing the connection reset.
    /// </summary>
    public void ResetInitiatedFlag()
    {
      m_connectionResetInitiated = false;
    }

    private bool IsExceptionRelevant(Exception a_exception)
    {
      if (a_exception is TimeoutException)
        // Only TimeoutExceptions indicate a misbehavior of the networking connection
        return true;

      return false;
    }

    private bool IsMethodRelevant(IMethodCallMessage a_methodCall)
    {
      // Starts as true, so the method counts as relevant unless the attribute is found. Any error
      // while reading it is swallowed and also leaves the method relevant, so the reset still
      // happens. For example, if MethodBase is not a MethodInfo, the lookup on a null value throws
      // and is caught.
      bool isMethodRelevant = true;

      try
      {
        MethodInfo methodInfo = a_methodCall.MethodBase as MethodInfo;

        ATClientConnectionErrorHandlerConfigAttribute suppressAttribute = methodInfo.GetCustomAttributes(typeof(ATClientConnectionErrorHandlerConfigAttribute)).FirstOrDefault() as ATClientConnectionErrorHandlerConfigAttribute;

        if (null != suppressAttribute && suppressAttribute.SuppressConnectionResetOnError)
          isMethodRelevant = false;
      }
      catch (Exception)
      {
        // Ignore errors
      }

      return isMethodRelevant;
    }

    private void ResetConnection(Exception a_ex)
    {
      try
      {
        AtlasCltLog.Connection.TRACE("Reset connection caused by the following exception: {0}", new object[] { a_ex });

        // Runs the reset on the thread pool so the failing call returns without waiting for it.
        // Any exception inside the task is discarded.
        Task.Run(() => { 
          try
          {
            DoResetConnection(a_ex); 
          }
          catch
          {
            // No error handling
          }
        });
      }
      catch
      {
        // No error handling
      }
    }

    private void DoResetConnection(Exception a_ex)
    {
      // To avoid trigger multiple reset connect attempts
      if (m_connectionResetInitiated)
        return;

      lock (m_sync)
      {
        // To avoid trigger multiple reset connect attempts
        if (m_connectionResetInitiated)
          return;

        // Indicate: connection reset initiated
        m_connectionResetInitiated = true;

        // On the first reset m_lastConnectionReset is DateTime.MinValue, so the restart has no
        // wait. If the last reset was at t=0 s and now is t=20 s, then 0+30 > 20 and the restart
        // is told to wait 30 seconds.
        if (m_lastConnectionReset.Add(TimeBetweenReset) > DateTime.UtcNow)
        {
          var waitTime = TimeBetweenReset;

          Task.Run(() => ATCSServices.Forget(m_clientConnector.RestartAsync(a_ex.Message, waitTime)));
        }
        else
        {
          Task.Run(() => ATCSServices.Forget(m_clientConnector.RestartAsync(a_ex.Message)));
        }

        // Records when this reset was scheduled, not when the restart finishes, because
        // RestartAsync is not awaited here.
        m_lastConnectionReset = DateTime.UtcNow;
      }
    }

    private static readonly TimeSpan TimeBetweenReset = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Volatile so the check outside the lock sees a value written by another thread.
    /// </summary>
    private volatile bool m_connectionResetInitiated;
    private readonly ATClientConnector m_clientConnector;
    private DateTime m_lastConnectionReset = DateTime.MinValue;
    private readonly Object m_sync = new Object();
  }
}
