// Placeholder: filled in by a later change.
using Microsoft.AspNetCore.Builder;

namespace StandIns
{
    public static class AccountServer
    {
        public static void Map(WebApplication app) { }
    }
}
