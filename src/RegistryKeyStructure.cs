/*
 * Describes one JSON entry: the hive in RootKey, the subkey path under it, and the name-value
 * pairs Program writes there. Each Value keeps the type Newtonsoft deserialized.
 */
using System.Collections.Generic;

namespace EditRegistKey
{
    public class RegistryKeyStructure
    {
        public RootKey RootKey
        {
            get;
            set;
        }

        public string SubKeyPath
        {
            get;
            set;
        }

        public IEnumerable<KeyValue> Values
        {
            get;
            set;
        }
    }

    public class KeyValue
    {
        public string Key
        {
            get;
            set;
        }

        public object Value
        {
            get;
            set;
        }
    }
}
