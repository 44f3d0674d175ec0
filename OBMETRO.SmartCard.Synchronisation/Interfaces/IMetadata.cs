namespace OBMETRO.SmartCard.Interfaces
{
    /// <summary>
    /// A card product's sync service operations, each relative to the service's URL.
    /// </summary>
    public interface IMetadata
    {
        string CheckSyncStatusURL { get; }
        string CardInsertedURL { get; }
        string ProcessCommandListResponseURL { get; }
    }
}
