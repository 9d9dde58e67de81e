// Stand-in: only the members that the project calls; no implementation is offered, so the IDE user
// is never signed in here.
namespace Microsoft.VisualStudio.Shell.Connected.ConnectedUser
{
    /// <summary>
    /// The IDE user's sign-in context.
    /// </summary>
    public interface IVsConnectedIdeUserContext
    {
        /// <summary>
        /// The signed-in session, or <c>null</c> when nobody is signed in.
        /// </summary>
        IVsConnectedIdeUserSession CurrentSession { get; }
    }

    /// <summary>
    /// A signed-in session.
    /// </summary>
    public interface IVsConnectedIdeUserSession
    {
        string EmailAddress { get; }
    }

    /// <summary>
    /// Service type under which the IDE offers <see cref="IVsConnectedIdeUserContext"/>.
    /// </summary>
    public interface SVsConnectedUserService
    {
    }
}
