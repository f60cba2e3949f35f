// Stand-in for the TorveNor platform's sign-in: user contexts and accounts. The example host and tests
// sign a user in by setting the current context.
using System;

namespace TorveNor.ServiceLayer.Utilities
{
    public class Account
    {
        public Account(string accountId)
        {
            AccountID = accountId;
        }

        public string AccountID { get; }
    }

    /// <summary>Who a call runs as.</summary>
    public abstract class AbstractUserContext
    {
        public abstract Account GetAccount();
    }

    /// <summary>A user signed in with an account.</summary>
    public class SignedInUserContext : AbstractUserContext
    {
        private readonly Account _account;

        public SignedInUserContext(string accountId)
        {
            _account = new Account(accountId);
        }

        public override Account GetAccount()
        {
            return _account;
        }
    }

    /// <summary>Keeps the current user context for each thread.</summary>
    public static class UserContextHolder
    {
        [ThreadStatic]
        private static AbstractUserContext _current;

        public static AbstractUserContext GetCurrent()
        {
            return _current;
        }

        public static void SetCurrent(AbstractUserContext userContext)
        {
            _current = userContext;
        }
    }

    public class UserNotAuthorizedException : Exception
    {
        public UserNotAuthorizedException(string message) : base(message) { }
    }

    /// <summary>The platform registers each operation of the class as a service operation "ServiceName/Operation".</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoRegisterServiceAttribute : Attribute
    {
        public AutoRegisterServiceAttribute(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }
    }
}

namespace TorveNor.Utilities.Context
{
    using TorveNor.ServiceLayer.Utilities;

    /// <summary>The platform itself.</summary>
    public class SystemUserContext : AbstractUserContext
    {
        private static readonly Account SystemAccount = new Account("system");

        public override Account GetAccount()
        {
            return SystemAccount;
        }
    }
}
