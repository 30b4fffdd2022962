/*
 * Compile-time release constants: version string, API level and update manifest feed address.
 */
using System;

namespace AlleRel.Updates
{
    public static class ReleaseInfo
    {
        public const string Version = "0.5.12-development";
        public const int Api = 1;
        public const string Feed = "https://updates.example/updates/stable/manifest.json";
    }
}
