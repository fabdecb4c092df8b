// Stand-in for the Windows access control that Mono lacks, used only when the program runs off Windows.
// It maps the isolated account names "Users" and "Authenticated Users" as Windows does, and in place of
// RegistryKey.SetAccessControl it prints the key's name and the access rules it would apply.
using HarmonyLib;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WindowsAccessControl
{
    public static class AccessControlStandIn
    {
        public static void Install()
        {
            var harmony = new Harmony("EditRegistKey.WindowsAccessControl");
            harmony.Patch(AccessTools.Method(typeof(NTAccount), "Translate", new[] { typeof(Type) }),
                new HarmonyMethod(typeof(AccessControlStandIn), nameof(TranslatePrefix)));
            harmony.Patch(AccessTools.Method(typeof(NativeObjectSecurity), "InternalSet", new[] { typeof(string), typeof(AccessControlSections) }),
                new HarmonyMethod(typeof(AccessControlStandIn), nameof(InternalSetPrefix)));
        }

        private static bool TranslatePrefix(NTAccount __instance, Type targetType, ref IdentityReference __result)
        {
            if (__instance.Value.Contains("\\") || targetType != typeof(SecurityIdentifier)) return true;

            foreach (var domain in new[] { "BUILTIN", "NT AUTHORITY" })
            {
                try
                {
                    __result = new NTAccount(domain, __instance.Value).Translate(targetType);
                    return false;
                }
                catch (IdentityNotMappedException)
                {
                }
            }

            return true;
        }

        private static bool InternalSetPrefix(NativeObjectSecurity __instance, string name, ref int __result)
        {
            Console.WriteLine(name + " " + __instance.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
            __result = 0;
            return false;
        }

        private static void Main(string[] args)
        {
            Install();
            AppDomain.CurrentDomain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
        }
    }
}
