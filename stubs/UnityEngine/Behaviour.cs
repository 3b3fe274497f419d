// Stand-in for UnityEngine.Behaviour: a component that can be enabled and disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awakeCalled;
        internal bool m_awoken;
        internal bool m_started;
        // OnEnable was delivered and OnDisable not since.
        internal bool m_onEnableCalled;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                m_enabled = value;
                RefreshEnabledState();
            }
        }

        internal bool IsLiveAndEnabled()
        {
            return m_onEnableCalled && !m_destroyed;
        }

        // Awake once, then OnEnable when enabled; called when the object is active in the hierarchy.
        internal void Activate()
        {
            if (!m_awakeCalled)
            {
                m_awakeCalled = true;
                Messages.Send(this, "Awake");
                m_awoken = true;
            }
            RefreshEnabledState();
        }

        // Sends OnEnable or OnDisable when the enabled state the behaviour should be in changed.
        internal void RefreshEnabledState()
        {
            bool shouldBeEnabled = m_enabled && m_awoken && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
            if (shouldBeEnabled == m_onEnableCalled)
                return;
            m_onEnableCalled = shouldBeEnabled;
            Messages.Send(this, shouldBeEnabled ? "OnEnable" : "OnDisable");
        }

        internal void ForceDisable()
        {
            if (!m_onEnableCalled)
                return;
            m_onEnableCalled = false;
            Messages.Send(this, "OnDisable");
        }
    }
}
