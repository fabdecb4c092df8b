/*
 * Reads a Shift_JIS JSON file named by the single command-line argument and turns it into a list
 * of key descriptions. For each description, in file order, it creates or opens the subkey under
 * the chosen hive, applies Allow FullControl access rules, then writes the values. SetRegKeyValues
 * converts each JSON value into a registry value and replaces {GUID} placeholders with fresh
 * GUIDs. Any exception ends the run with the message on standard error and exit code 1, and
 * earlier entries stay written.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;

namespace EditRegistKey
{
    internal class Program
    {
        /// <summary>
        /// {GUID}はGUIDに変更する
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static object replaceSpecialStr(object value)
        {
            // Every {GUID} in the text gets the same new GUID in Guid's default hyphenated form
            // without braces, so "app-{GUID}" becomes "app-" plus 36 characters. A value with no
            // placeholder is returned as the original object, so numbers keep their type.
            if (value.ToString().Contains("{GUID}"))
            {
                value = value.ToString().Replace("{GUID}", Guid.NewGuid().ToString());
            }

            return value;
        }

        /// <summary>
        /// Writes each entry of regKeyStrc.Values to regKey. A null Value throws at ToString, and
        /// Main's catch reports it.
        /// </summary>
        private static void SetRegKeyValues(RegistryKey regKey, RegistryKeyStructure regKeyStrc)
        {
            foreach (var keyValue in regKeyStrc.Values)
            {
                // A placeholder value that already exists under its name is left as is, so running
                // the tool again keeps the GUID generated the first time.
                if (keyValue.Value.ToString().Contains("{GUID}") && regKey.GetValue(keyValue.Key) != null) continue;

                object value = replaceSpecialStr(keyValue.Value);

                // Newtonsoft deserializes JSON integers into object as long, so the value's size
                // picks the kind: 5000000000 exceeds int.MaxValue and is stored as QWord, while 42
                // or -1 falls through to the next branch.
                if (value is long && ((long)value > int.MaxValue || (long)value < int.MinValue))
                {
                    regKey.SetValue(keyValue.Key, value, RegistryValueKind.QWord);
                }
                else if (value is int || value is long)
                {
                    // Converting to int lets SetValue infer DWord for values that fit in 32 bits.
                    regKey.SetValue(keyValue.Key, int.Parse(value.ToString()));
                }
                else
                {
                    // Strings and other types are left to SetValue's own kind inference, which
                    // stores a string as a REG_SZ value.
                    regKey.SetValue(keyValue.Key, value);
                }
            }
        }

        /// <summary>
        /// Exactly one argument, the JSON file path, is required; any other count returns at once
        /// with no output and exit code 0.
        /// </summary>
        private static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                return;
            }

            try
            {
                // Each security object carries one Allow FullControl rule for a single group with
                // no inheritance flags, so the rule applies to the key itself and not to its
                // subkeys.
                RegistrySecurity authenticatedUsersReg = new RegistrySecurity();
                RegistrySecurity usersReg = new RegistrySecurity();
                RegistrySecurity everyoneReg = new RegistrySecurity();

                authenticatedUsersReg.AddAccessRule(new RegistryAccessRule("Authenticated Users", RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));

                usersReg.AddAccessRule(new RegistryAccessRule("Users", RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));

                // 全員
                everyoneReg.AddAccessRule(new RegistryAccessRule("Everyone", RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));

                string json = string.Empty;
                // The file is decoded as Shift_JIS, so a file saved in another encoding may yield
                // garbled names or invalid JSON.
                using (StreamReader sr = new StreamReader(args[0], Encoding.GetEncoding("Shift_JIS")))
                {
                    json = sr.ReadToEnd();
                }

                // Newtonsoft maps RootKey from an enum name or its number. A JSON literal null
                // yields null here, and the foreach then throws into the catch.
                var regKeyStrcs = JsonConvert.DeserializeObject<IEnumerable<RegistryKeyStructure>>(json);

                foreach (var regKeyStrc in regKeyStrcs)
                {
                    // CreateSubKey opens the subkey when present or creates it, returning it
                    // writable. A RootKey number outside the enum matches no case, and that entry
                    // is skipped silently.
                    switch (regKeyStrc.RootKey)
                    {
                        case RootKey.HKEY_CLASSES_ROOT:
                            {
                                using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(regKeyStrc.SubKeyPath))
                                {
                                    // Hives other than HKEY_LOCAL_MACHINE get the Users and
                                    // Authenticated Users rules before their values are written.
                                    regKey.SetAccessControl(authenticatedUsersReg);
                                    regKey.SetAccessControl(usersReg);

                                    SetRegKeyValues(regKey, regKeyStrc);
                                }
                                break;
                            }
                        case RootKey.HKEY_CURRENT_CONFIG:
                            {
                                using (RegistryKey regKey = Registry.CurrentConfig.CreateSubKey(regKeyStrc.SubKeyPath))
                                {
                                    regKey.SetAccessControl(usersReg);
                                    regKey.SetAccessControl(authenticatedUsersReg);

                                    SetRegKeyValues(regKey, regKeyStrc);
                                }

                                break;
                            }
                        case RootKey.HKEY_CURRENT_USER:
                            {
                                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(regKeyStrc.SubKeyPath))
                                {
                                    regKey.SetAccessControl(usersReg);
                                    regKey.SetAccessControl(authenticatedUsersReg);

                                    SetRegKeyValues(regKey, regKeyStrc);
                                }

                                break;
                            }
                        case RootKey.HKEY_LOCAL_MACHINE:
                            {
                                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(regKeyStrc.SubKeyPath))
                                {
                                    // Under HKEY_LOCAL_MACHINE, only the Everyone rule is applied.
                                    regKey.SetAccessControl(everyoneReg);
                                    SetRegKeyValues(regKey, regKeyStrc);
                                }

                                break;
                            }
                        case RootKey.HKEY_USERS:
                            {
                                using (RegistryKey regKey = Registry.Users.CreateSubKey(regKeyStrc.SubKeyPath))
                                {
                                    regKey.SetAccessControl(usersReg);
                                    regKey.SetAccessControl(authenticatedUsersReg);

                                    SetRegKeyValues(regKey, regKeyStrc);
                                }

                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries finished before the failure remain in the registry, because nothing is
                // rolled back.
                Console.Error.WriteLine(ex.Message);
                Environment.ExitCode = 1;
            }

        }
    }
}
