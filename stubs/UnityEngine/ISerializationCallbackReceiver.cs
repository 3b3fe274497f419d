// Stand-in for UnityEngine.ISerializationCallbackReceiver: hooks around serialization (never called here).
namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}
