namespace RadZen.Common.StartUp
{
    /// <summary>The background engine a program runs beside its host.</summary>
    public interface IApplicationEngine
    {
        Task ExecuteAsync(CancellationToken cancellationToken);
    }
}
