/*
 * A lazily created singleton component keeps a list of handlers. In Unity's Update and LateUpdate
 * phases it calls, in the order they were added, each handler whose UpdateType matches that phase,
 * passing Time.deltaTime.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// Calls OnUpdate on the registered handlers every frame, skipping suspended ones.
    /// </summary>
    public class MoonUpdater : MonoBehaviour
    {
        /// <summary>
        /// A destroyed instance compares equal to null in Unity, so Instance then builds a fresh
        /// GameObject and updater.
        /// </summary>
        private static MoonUpdater s_instance;

        private readonly List<IUpdateHandler> m_handlers = new List<IUpdateHandler>();

        public static MoonUpdater Instance
        {
            get
            {
                if (s_instance == null)
                    s_instance = new GameObject("MoonUpdater").AddComponent<MoonUpdater>();

                return s_instance;
            }
        }

        public void Add(IUpdateHandler handler)
        {
            // Skipping duplicates keeps a handler from running twice a phase; the check is linear
            // in the handler count.
            if (!m_handlers.Contains(handler))
                m_handlers.Add(handler);
        }

        public void RemoveIfExists(IUpdateHandler handler)
        {
            m_handlers.Remove(handler);
        }

        private void Update()
        {
            UpdateHandlers(UpdateType.Update);
        }

        private void LateUpdate()
        {
            UpdateHandlers(UpdateType.LateUpdate);
        }

        private void UpdateHandlers(UpdateType updateType)
        {
            // A handler may add or remove handlers from OnUpdate, so a copy is walked.
            foreach (var handler in m_handlers.ToArray())
            {
                // UpdateType and IsSuspended are read at call time, so changing either takes
                // effect on the next phase.
                if (handler.UpdateType != updateType || (handler is ISuspendable suspendable && suspendable.IsSuspended))
                    continue;

                handler.OnUpdate(Time.deltaTime);
            }
        }
    }
}
