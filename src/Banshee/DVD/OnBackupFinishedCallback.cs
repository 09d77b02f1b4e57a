/*
 * Public delegate passing one boolean success flag, without native pointers.
 */
namespace Banshee.DVD
{
    public delegate void OnBackupFinishedCallback(bool success);
}
