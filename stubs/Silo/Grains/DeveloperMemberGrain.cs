// Part of the stand-in for the Orleans cluster this gateway fronts (a separate server program).
using Grain.Interfaces;
using Grain.State.StateEntitys;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Silo.Grains
{
    /// <summary>
    /// The developers by user name; what it hands out carries no password.
    /// </summary>
    public class DeveloperMemberGrain : Orleans.Grain, IDeveloperMember
    {
        private readonly Dictionary<string, Developer> developers = new Dictionary<string, Developer>();

        public Task<Developer> Login(string user, string password)
        {
            if (user != null && developers.TryGetValue(user, out var developer) && developer.Password == password)
                return Task.FromResult(WithoutPassword(developer));

            return Task.FromResult(new Developer { User = string.Empty });
        }

        public Task<List<Developer>> GetList()
        {
            return Task.FromResult(developers.Values.Select(WithoutPassword).ToList());
        }

        public Task<bool> Add(Developer developer)
        {
            if (string.IsNullOrWhiteSpace(developer?.User) || developers.ContainsKey(developer.User))
                return Task.FromResult(false);

            developers[developer.User] = developer;
            return Task.FromResult(true);
        }

        public Task<bool> Remove(string user)
        {
            return Task.FromResult(user != null && developers.Remove(user));
        }

        private static Developer WithoutPassword(Developer developer)
        {
            return new Developer { User = developer.User, Name = developer.Name, FaceImg = developer.FaceImg };
        }
    }
}
