/*
 * Names the registry hives Program can write under, matched by name or number from JSON.
 */
namespace EditRegistKey
{
    public enum RootKey
    {
        HKEY_CLASSES_ROOT,
        HKEY_CURRENT_USER,
        HKEY_LOCAL_MACHINE,
        HKEY_USERS,
        HKEY_CURRENT_CONFIG,
    }
}
