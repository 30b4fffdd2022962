/*
 * Holds compile-time constants for the version string, API number and update feed address.
 */
using System;

namespace AlleRel.Updates
{
 public static class ReleaseInfo{public const string Version="0.5.12-development";public const int Api=1; public const string Feed="https://release-feed.example/updates/stable/manifest.json";}
}
