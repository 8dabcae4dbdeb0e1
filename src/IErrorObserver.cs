namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Receives the errors of an IErrorSubject.
    /// </summary>
    public interface IErrorObserver
    {
    }
}
