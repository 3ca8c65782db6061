namespace LanroNo.Agents;

public enum AgentNotifySeverity { Info, Warning, Error }

/// <summary>
/// The face the standing agents have while no window is open: the tray shows each agent's status
/// and raises notices, and tells the user when a run needs them.
/// </summary>
public interface IAgentHostUi
{
    void ShowStatus(string agentKey, string status);
    void Notify(string title, string body, AgentNotifySeverity severity);
    void NeedsHuman(string agentKey, string kind, string detail);
}
