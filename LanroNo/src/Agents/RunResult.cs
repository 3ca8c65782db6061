namespace LanroNo.Agents
{
	/// <summary>
	/// What a run came to: the Outcome and a one-line Summary of what it produced,
	/// whether it NeededHuman, and optionally its signals (as JSON) and the conversation it ran in.
	/// </summary>
	public sealed record RunResult(
		string Outcome,
		string Summary,
		bool NeededHuman = false,
		string? SignalsJson = null,
		string? ConversationId = null);
}
