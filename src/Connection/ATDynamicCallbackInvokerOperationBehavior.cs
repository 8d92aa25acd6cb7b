/*
 * WCF operation behavior attribute that, when the dispatcher is built, replaces the operation's
 * invoker with an ATDynamicCallbackOperationInvoker wrapping the previous invoker, passing the
 * contract type and SyncContextName. Validation rejects operations that are not one-way unless
 * VerifyOneWay is set to false; the client and binding-parameter hooks do nothing.
 */
using System;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using CALBEREL.Atlas.Connection;
using System.ServiceModel.Channels;

namespace CALBEREL.Atlas.Connection
{
  public class ATDynamicCallbackInvokerOperationBehavior : Attribute, IOperationBehavior
  {
    public string SyncContextName { get; set; }
          
    public bool VerifyOneWay { get { return m_verifyOneWay; } set { m_verifyOneWay = value; } }
    /// <summary>
    /// Starts as true, so the one-way check applies unless switched off.
    /// </summary>
    bool m_verifyOneWay = true;

    public void ApplyDispatchBehavior(OperationDescription a_operationDescription, DispatchOperation a_dispatchOperation)
    {
      a_dispatchOperation.Invoker = new ATDynamicCallbackOperationInvoker(a_dispatchOperation.Invoker, a_operationDescription.DeclaringContract.ContractType, this.SyncContextName);
    }

    public void AddBindingParameters(OperationDescription a_operationDescription, BindingParameterCollection a_bindingParameters)
    {
    }

    public void ApplyClientBehavior(OperationDescription a_operationDescription, ClientOperation a_clientOperation)
    {
    }

    public void Validate(OperationDescription a_operationDescription)
    {
      if (!a_operationDescription.IsOneWay && this.VerifyOneWay)
        throw new ATConnectionException("Als Callback Methoden sind nur OneWay Methoden erlaubt: Fehler gefunden bei Methode:" + a_operationDescription.Name);
    }
  }
}
