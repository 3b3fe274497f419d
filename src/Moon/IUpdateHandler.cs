namespace Moon
{
    /// <summary>
    /// Called by MoonUpdater once a frame in the phase given by UpdateType.
    /// </summary>
    public interface IUpdateHandler : IUpdateHandlerBase
    {
        UpdateType UpdateType { get; }

        void OnUpdate(float deltaTime);
    }
}
