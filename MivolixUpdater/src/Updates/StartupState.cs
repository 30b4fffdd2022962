/*
 * Holds three startup flags, Installed, Automatic and Active, all defaulting to false.
 */
namespace AlleRel.Updates {
    public sealed class StartupState{public bool Installed,Automatic,Active;}
}
