/*
 * Wraps a Unity container so that registrations from several threads run one at a time, while
 * resolving and the other reads pass straight through without the lock. An instance registered
 * with no lifetime manager, or with a container-controlled one, is given a manager that only holds
 * it, so the caller keeps ownership. Child containers are wrapped the same way.
 * ATUnityContainerExtensions adds per-container helpers: putting a container into the logical call
 * context, and an id for each container.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Unity.Resolution;

namespace CALBEREL.Atlas.Connection
{
    /// <summary>
    /// The connector's container. Registrations are serialized, and a registered instance stays
    /// owned by the caller: the container neither disposes it when it is registered again nor when
    /// the container is disposed.
    /// </summary>
    public class ATThreadSafeUnityContainer : IUnityContainer
    {
        private readonly IUnityContainer m_container;
        /// <summary>
        /// Guards only the three Register methods; Resolve, IsRegistered and BuildUp can run while
        /// a registration holds it.
        /// </summary>
        private readonly object m_sync = new object();

        private ATThreadSafeUnityContainer(IUnityContainer a_container)
        {
            m_container = a_container;
        }

        public static IUnityContainer Create() => new ATThreadSafeUnityContainer(new UnityContainer());

        public IUnityContainer Parent => m_container.Parent;

        public IEnumerable<IContainerRegistration> Registrations => m_container.Registrations;

        public IUnityContainer RegisterType(Type a_from, Type a_to, string a_name, ITypeLifetimeManager a_lifetimeManager, params InjectionMember[] a_injectionMembers)
        {
            lock (m_sync)
            {
                m_container.RegisterType(a_from, a_to, a_name, a_lifetimeManager, a_injectionMembers);
            }
            return this;
        }

        public IUnityContainer RegisterInstance(Type a_type, string a_name, object a_instance, IInstanceLifetimeManager a_lifetimeManager)
        {
            lock (m_sync)
            {
                // Only a null or container-controlled manager is swapped, so
                // RegisterInstance(typeof(IFoo), null, foo, null) stores foo under
                // ExternallyOwnedLifetimeManager. Any other manager the caller passes is used as
                // given.
                m_container.RegisterInstance(a_type, a_name, a_instance, a_lifetimeManager == null || a_lifetimeManager is ContainerControlledLifetimeManager ? new ExternallyOwnedLifetimeManager() : a_lifetimeManager);
            }
            return this;
        }

        public IUnityContainer RegisterFactory(Type a_type, string a_name, Func<IUnityContainer, Type, string, object> a_factory, IFactoryLifetimeManager a_lifetimeManager)
        {
            lock (m_sync)
            {
                m_container.RegisterFactory(a_type, a_name, a_factory, a_lifetimeManager);
            }
            return this;
        }

        public bool IsRegistered(Type a_type, string a_name) => m_container.IsRegistered(a_type, a_name);

        public object Resolve(Type a_type, string a_name, params ResolverOverride[] a_overrides) => m_container.Resolve(a_type, a_name, a_overrides);

        public object BuildUp(Type a_type, object a_existing, string a_name, params ResolverOverride[] a_overrides) => m_container.BuildUp(a_type, a_existing, a_name, a_overrides);

        /// <summary>
        /// The child gets its own wrapper and its own lock object, so its registrations are not
        /// serialized against the parent's.
        /// </summary>
        public IUnityContainer CreateChildContainer() => new ATThreadSafeUnityContainer(m_container.CreateChildContainer());

        public void Dispose() => m_container.Dispose();

        /// <summary>
        /// Holds the instance without owning it.
        /// </summary>
        private sealed class ExternallyOwnedLifetimeManager : LifetimeManager, IInstanceLifetimeManager
        {
            /// <summary>
            /// NoValue marks an empty manager, so a stored null stays distinct from nothing stored;
            /// RemoveValue sets it back.
            /// </summary>
            private object m_value = NoValue;

            public override object GetValue(ILifetimeContainer a_container = null) => m_value;

            public override void SetValue(object a_newValue, ILifetimeContainer a_container = null) => m_value = a_newValue;

            public override void RemoveValue(ILifetimeContainer a_container = null) => m_value = NoValue;

            /// <summary>
            /// Each copy Unity asks for starts empty, so copies share no instance.
            /// </summary>
            protected override LifetimeManager OnCreateLifetimeManager() => new ExternallyOwnedLifetimeManager();
        }
    }

    public static class ATUnityContainerExtensions
    {
        /// <summary>
        /// Keys are compared by reference and held weakly, so an entry does not keep its container
        /// alive. GetValue makes the Guid once per container object, so a wrapper and the container
        /// it wraps get different ids.
        /// </summary>
        private static readonly ConditionalWeakTable<IUnityContainer, object> s_ids = new ConditionalWeakTable<IUnityContainer, object>();

        /// <summary>
        /// Puts the container into the logical call context; false when it already is there.
        /// </summary>
        public static bool SetToCallContext(this IUnityContainer a_container) => CallContextUnityWrapper.SetToCallContext(a_container);

        public static void RemoveFromCallContext(this IUnityContainer a_container) => CallContextUnityWrapper.RemoveFromCallContext();

        /// <summary>
        /// An id that stays the same for the container's life.
        /// </summary>
        public static Guid GetUniqueID(this IUnityContainer a_container) => (Guid)s_ids.GetValue(a_container, c => Guid.NewGuid());
    }
}
