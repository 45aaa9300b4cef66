/*
 * Holds one process-wide UiState whose edits all go through Publish, which runs each edit under a
 * lock on that state.
 */
namespace Elteren;

/// <summary>几处界面共用的状态（如设置页的账号状态），改动都经 Publish 进来。</summary>
public sealed class UiStatePublisher
{
    public static UiStatePublisher Current { get; } = new();

    public sealed class UiState
    {
        public string AccountStatus { get; set; } = "";
    }

    readonly UiState _state = new();

    public void Publish(Action<UiState> edit)
    {
        lock (_state) edit(_state);
    }
}
