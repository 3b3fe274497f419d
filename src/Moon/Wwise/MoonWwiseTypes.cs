using System;

namespace Moon.Wwise
{
    /// <summary>
    /// Serialized references to sound events and switches, kept as plain data.
    /// </summary>
    public static class MoonWwiseTypes
    {
        [Serializable]
        public class EventReference
        {
            public string Name;
        }

        [Serializable]
        public class SwitchReference
        {
            public string Group;
            public string Value;
        }
    }
}
