/*
 * Declares an empty accessor interface and an empty class that implements it.
 */
namespace Peldera.MicroserviceCommunication.Auth;

public interface IAuthorizationTokenAccessor;

public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor;
