/*
 * Keeps a Unity container in the logical CallContext under one fixed key. A wrapper is used
 * because the container is not serializable. The sending side holds only a weak reference to it.
 * On serialization it writes the weak reference's internal GC handle as a raw pointer, together
 * with the container's unique id and user culture. On deserialization the pointer is turned back
 * into a GCHandle. If the handle's target is a container, the weak reference is rebuilt. Otherwise
 * only the id and culture remain, and TryGetDeserializedInfos exposes them.
 */
using Unity;
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using Resource = CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// This class encapsulates, manages and serializes a weak reference to an unity container.
    /// The IUnityContainer interface is not serializable, therefore it is not suitable for
    /// setting it into the CallContext.
    /// The hack to convert it into weak reference handle allows the client to use a
    /// custom unity container per connection without losing the option to Remote this info
    /// to the UCServer, via CallContext.
    /// </summary>
    [Serializable]
    internal class CallContextUnityWrapper : ISerializable
    {
        [NonSerialized]
        private const string UnityContainerContextName = "AT_UnityContainer";

        [NonSerialized] 
        private WeakReference<IUnityContainer> m_refUnity;

        [NonSerialized] 
        private IntPtr m_handle = IntPtr.Zero;

        [NonSerialized] 
        private Guid? m_instance;

        [NonSerialized] 
        private CultureInfo m_culture;
        
        // Hold a reference to the "real" m_handle field of a weak reference.
        [NonSerialized] 
        private static readonly FieldInfo s_fieldHandle;

        static CallContextUnityWrapper()
        {
            Type wrType = typeof(WeakReference<IUnityContainer>);
            // Depends on the private field name: "m_handle" (an IntPtr) on .NET, "handle" (a
            // GCHandle) on Mono.
            s_fieldHandle = wrType.GetField("m_handle", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                ?? wrType.GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private CallContextUnityWrapper(IUnityContainer a_container)
        {
            m_refUnity = new WeakReference<IUnityContainer>(a_container);
            m_instance = null;
        }

        /// <summary>
        /// Compares by reference, so passing the container that is already set returns false, and
        /// so does passing null when none is set. Otherwise any old slot is freed and a new wrapper
        /// is stored, returning true.
        /// </summary>
        public static bool SetToCallContext(IUnityContainer a_container)
        {
            var current = GetFromCallContext();

            if (ReferenceEquals(current, a_container))
                return false;

            if (current != null)
                RemoveFromCallContext();

            var wrapper = new CallContextUnityWrapper(a_container);

            // LogicalSetData puts the wrapper in the logical call context, which flows to child
            // threads and async continuations and is serialized with remote calls.
            CallContext.LogicalSetData(UnityContainerContextName, wrapper);

            return true;
        }

        public static IUnityContainer GetFromCallContext()
        {
            var wrapper = CallContext.LogicalGetData(UnityContainerContextName) as CallContextUnityWrapper;

            // Null when no wrapper is set, when the container has been collected, or when a
            // deserialized wrapper could not resolve its handle.
            return wrapper?.GetUnityContainer();
        }

        public static void RemoveFromCallContext()
        {
            CallContextUnityWrapper wrapper
                = CallContext.LogicalGetData(UnityContainerContextName) as CallContextUnityWrapper;

            if (wrapper == null)
                return;

            CallContext.FreeNamedDataSlot(UnityContainerContextName);
        }

        public static bool TryGetDeserializedInfos(out Guid? a_instance, out CultureInfo a_culture)
        {
            a_instance = null;
            a_culture = null;

            var wrapper = CallContext.LogicalGetData(UnityContainerContextName) as CallContextUnityWrapper;

            if (wrapper == null)
                return false;

            // A live weak reference means the container can be used directly, so false is
            // returned. True comes back only for a wrapper that holds just the deserialized id and
            // culture.
            if (wrapper.m_refUnity != null)
                return false;

            a_instance = wrapper.m_instance;
            a_culture = wrapper.m_culture;
            return true;
        }

        public IUnityContainer GetUnityContainer()
        {
            IUnityContainer container = null;

            if (null != m_refUnity)
            {
                if (m_refUnity.TryGetTarget(out container))
                {
                    return container;
                }
            }

            return null;
        }

        public void GetObjectData(SerializationInfo a_info, StreamingContext a_context)
        {
            IUnityContainer unity = GetUnityContainer();

            // With no container, the stored handle, id and culture are written back as they are,
            // so a deserialized wrapper passes through later calls unchanged.
            if (unity is null)
            {
                a_info.AddValue("handle", m_handle);
                a_info.AddValue("instance", m_instance);
                a_info.AddValue("culture", m_culture);
                return;
            }

            object handleValue = s_fieldHandle.GetValue(m_refUnity);
            // The private field is an IntPtr on .NET and a GCHandle on Mono, and both are written
            // as an IntPtr.
            IntPtr handle = handleValue is GCHandle gcHandle ? GCHandle.ToIntPtr(gcHandle) : (IntPtr)handleValue;
            a_info.AddValue("handle", handle);

            Guid instance = unity.GetUniqueID();

            CultureInfo culture = Resource.ATClientResourceLanguageMultipleUnity.GetUserCultureFromUnity(unity);
            a_info.AddValue("instance", instance);
            a_info.AddValue("culture", culture);
        }

        public CallContextUnityWrapper(SerializationInfo a_info, StreamingContext a_context)
        {
            m_refUnity = null;
            m_instance = (Guid?)a_info.GetValue("instance", typeof(Guid?));
            m_culture = a_info.GetValue("culture", typeof(CultureInfo)) as CultureInfo;
            m_handle = (IntPtr)a_info.GetValue("handle", typeof(IntPtr));
            // The pointer only names a live object in the process that wrote it. Any failure to
            // resolve it leaves m_refUnity null, and the id and culture are used instead.
            if (m_handle != IntPtr.Zero)
            {
                try
                {
                    GCHandle handle = GCHandle.FromIntPtr(m_handle);
                    if (handle.Target is IUnityContainer container)
                        m_refUnity = new WeakReference<IUnityContainer>(container);
                }
                catch
                {
                    // ignore, use deserialized instance
                }
            }
        }
    }
}
