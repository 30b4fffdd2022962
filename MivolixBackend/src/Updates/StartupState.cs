/*
 * Holds what HostStartup.Read found: installed, automatic start, running.
 */
namespace AlleRel.Updates {
public sealed class StartupState {
 public bool Installed;
 public bool Automatic;
 public bool Active;
}
}
