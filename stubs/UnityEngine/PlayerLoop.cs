// The stand-in's own frame driver (not Unity API): plays the engine's part of running Start, Update, LateUpdate and OnGUI.
namespace UnityEngine
{
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            Behaviour[] behaviours = Messages.Behaviours.ToArray();
            foreach (Behaviour behaviour in behaviours)
            {
                if (!behaviour.m_started && behaviour.IsLiveAndEnabled())
                {
                    behaviour.m_started = true;
                    Messages.Send(behaviour, "Start");
                }
            }
            RunMessage(behaviours, "Update");
            RunMessage(behaviours, "LateUpdate");
            RunMessage(behaviours, "OnGUI");
        }

        private static void RunMessage(Behaviour[] behaviours, string message)
        {
            foreach (Behaviour behaviour in behaviours)
            {
                if (behaviour.m_started && behaviour.IsLiveAndEnabled())
                    Messages.Send(behaviour, message);
            }
        }

        // Forgets every object and resets Time (for tests).
        public static void Reset()
        {
            Messages.GameObjects.Clear();
            Messages.Behaviours.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }
    }
}
