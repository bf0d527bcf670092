/*
 * Gives VersionProvider this assembly's simple name; registered as a singleton.
 */
using Calabash.Common;


namespace torsavia.UI
{
    [Inject(LifetimeType.Singleton)]
    public class AppVersionProvider : VersionProvider
    {
        public AppVersionProvider(IApplicationHostConfigure hostConfigure) : base(typeof(AppVersionProvider).Assembly.GetName().Name)
        {
        }
    }
}
