namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// Something that reports its errors to an observer.
    /// </summary>
    public interface IErrorSubject
    {
        void SetErrorObserver(IErrorObserver errorObserver);
    }
}
