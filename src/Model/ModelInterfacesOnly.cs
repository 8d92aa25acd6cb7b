/*
 * Declares the model contracts: a list source; keyed command and toolbar data with out,
 * default-value and factory-default getters, snapshots and removal; an extensible-object anchor
 * over WCF's IExtensibleObject<T>; and observer plumbing. In that plumbing an IATObservableHandler
 * attaches and detaches IATObservableObserver instances, registers change handlers and raises
 * property, multi-property and collection events. A typed handler adds per-property,
 * per-collection and multi-property registration, and two event interfaces carry collection and
 * multi-property notifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.ServiceModel;

namespace CALBEREL.Atlas.Model
{
    public interface IATCollectionSource
    {
        /// <summary>
        /// Returns the non-generic IList, so callers receive elements as object and must cast them.
        /// </summary>
        IList GetList();
    }

    /// <summary>
    /// Do not inherit. Use only DataContext.Manager.CreateCommandData(ATCommandMode) to avoid singleton issues!
    /// </summary>
    public interface IATCommandData
    {
        ATCommandMode CommandMode { get; }

        #region attribute handling
        /// <summary>
        /// The bool result with an out value lets a caller tell a missing key from a stored default
        /// value.
        /// </summary>
        bool GetCommandData<TValue>(string a_key, out TValue a_value);
        void SetCommandData<TValue>(string a_key, TValue a_value);
        ATCommandDataContainer SnapshotCommandData();
        /// <summary>
        /// With the optional parameters, GetCommandData&lt;int&gt;(key) passes 0 as the fallback
        /// and false for a_verifyKey.
        /// </summary>
        TValue GetCommandData<TValue>(string a_key
            , TValue a_defaultValue = default(TValue)
            , bool a_verifyKey = false);
        TValue GetCommandData<TValue>(string a_key
            , Func<TValue> a_defaultValue
            , bool a_verifyKey = false);
        void RemoveCommandData(string a_key);
        #endregion

        #region tooltip handling
        /// <summary>
        /// Toolbar getters add a_searchParents, which defaults to false, so a call must opt in
        /// explicitly to any parent search.
        /// </summary>
        bool GetToolbarData<TValue>(string a_key, out TValue a_value, bool a_searchParents = false);
        void SetToolbarData<TValue>(string a_key, TValue a_value);
        ATCommandDataContainer SnapshotToolbarData();
        TValue GetToolbarData<TValue>(string a_key
            , TValue a_defaultValue = default(TValue)
            , bool a_verifyKey = false
            , bool a_searchParents = false);
        TValue GetToolbarData<TValue>(string a_key
            , Func<TValue> a_defaultValue
            , bool a_verifyKey = false
            , bool a_searchParents = false);
        void RemoveToolbarData(string a_key);
        #endregion
    }

    /// <summary>
    /// add anchor for <see cref="IExtensibleObject{T}"/> support
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IATExtensibleObject<T> : IExtensibleObject<T> where T : IExtensibleObject<T>
    {
        /// <summary>
        /// Because T must itself implement IExtensibleObject&lt;T&gt;, an implementer names its own
        /// type as T.
        /// </summary>
        bool HasExtensions { get; }
        void ClearExtensions();
    }

    /// <summary>
    /// <see cref="IATObservableHandler"/>
    /// </summary>
    public interface IATObservableHandler : IATSmartDisposable
    {
        bool IsWeak { get; }
        void Attach(IATObservableObserver a_observer);
        void Detach(IATObservableObserver a_observer);
        /// <summary>
        /// a_weakHandler is a nullable bool defaulting to null, giving a third choice besides an
        /// explicit true or false.
        /// </summary>
        void RegisterAttachDetachHandler(Action<IATObservableHandler, IATObservableObserver, bool> a_handler, bool? a_weakHandler = null);
        void RegisterAnyChangeHandler(Action a_handler);
        void RegisterAnyChangeHandler(Action<object> a_handler);
        void RegisterAnyChangeHandler(Action<object, object> a_handler);
        void RaisePropertyEvent(object a_source, System.ComponentModel.PropertyChangedEventArgs a_args);
        void RaisePropertiesEvent(object a_source, PropertiesChangedEventArgs a_args);
        /// <summary>
        /// The constraint T : EventArgs accepts any EventArgs subtype, such as
        /// NotifyCollectionChangedEventArgs, while keeping its static type.
        /// </summary>
        void RaiseCollectionEvent<T>(object a_source, ATPropertyInfo a_property, object a_collection, T a_args) where T : System.EventArgs;
        List<ATPropertyInfo> GetObservedProperties();
    }

    /// <summary>
    /// <see cref="IATObservableHandler{T}"/>
    /// </summary>
    /// <typeparam name="TPropertySource"></typeparam>
    public interface IATObservableHandler<TPropertySource> : IATObservableHandler
    {
        void RegisterPropertyHandler(ATPropertyInfo a_property
            , Action<TPropertySource, System.ComponentModel.PropertyChangedEventArgs> a_handler);
        void RegisterCollectionHandler(ATPropertyInfo a_property
            , Action<TPropertySource, object, PropertiesChangedEventArgs> a_propertyHandler
            , Action<TPropertySource, object, System.Collections.Specialized.NotifyCollectionChangedEventArgs> a_collectionHandler);
        void RegisterPropertiesHandler(Action<TPropertySource, PropertiesChangedEventArgs> a_handler);
    }

    /// <summary>
    /// <see cref="IATObservableObserver"/>
    /// </summary>
    public interface IATObservableObserver : IATSmartDisposable
    {
        bool IsWeak { get; }
        void AddCleanUpAction(Action a_action);
        /// <summary>
        /// Returns object, so callers must cast the source to its concrete type.
        /// </summary>
        object GetSource();
    }

    /// <summary>
    /// <see cref="IATPropertyInfo"/>
    /// </summary>
    public interface IATPropertyInfo
    {
        /// <summary>
        /// Exposes the ATPropertyInfo instance that the handler registration methods accept.
        /// </summary>
        ATPropertyInfo Property { get;  }
    }

    /// <summary>
    /// <see cref="INotifyCollectionChangedEx"/>
    /// </summary>
    public interface INotifyCollectionChangedEx
    {
        /// <summary>
        /// Uses the standard NotifyCollectionChangedEventHandler signature under the separate name
        /// CollectionChangedEx.
        /// </summary>
        event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChangedEx;
    }

    /// <summary>
    /// <see cref="INotifyPropertiesChanged"/>
    /// </summary>
    public interface INotifyPropertiesChanged
    {
        /// <summary>
        /// The generic EventHandler&lt;PropertiesChangedEventArgs&gt; lets one notification carry
        /// several properties, matching the handler's RaisePropertiesEvent.
        /// </summary>
        event EventHandler<PropertiesChangedEventArgs> PropertiesChanged;
    }
}
