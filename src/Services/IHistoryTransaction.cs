namespace RapidEE.Services;

/// <summary>
/// One history scope. Disposing without Complete rolls the change back.
/// </summary>
public interface IHistoryTransaction : IDisposable
{
    void Complete();
}
