/// <summary>
/// What the commands sent to a card are for, so their results go back the right way.
/// </summary>
public enum CommandMode
{
    NOTHING,
    READING_CARD,
    SENDING_COMMANDS
}
