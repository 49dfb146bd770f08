// Placeholder: filled in by a later change.
using Microsoft.AspNetCore.Builder;

namespace StandIns
{
    public static class QqPlatform
    {
        public static void Map(WebApplication app) { }
    }
}
