/*
 * Names the three modes the installer can start in.
 */
namespace SyreTo.Installer;

public enum LaunchMode
{
    Normal,
    Maintenance,
    Repair
}
