namespace LanroNo.Agents;

/// <summary>
/// What the page may do with the standing agents through the bridge; the scheduler carries it out.
/// </summary>
public interface IStandingAgentsControl
{
    /// <summary>The deployed standing agents with their next run and last outcome, as JSON.</summary>
    string ListStandingAgents();
    void RunNow(string workspacePath, string agentId);
    /// <summary>Resume a needs-input run's conversation.</summary>
    void ResumeRun(string workspacePath, string agentId, string conversationId);
    bool Paused { get; }
    void SetPaused(bool paused);
}
