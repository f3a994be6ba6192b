/*
 * Carries one item's newly read values to OnDataChanged handlers, together with the server and
 * item names.
 */
namespace JALMENO.ModbusOPC
{
    public class DataChangedEventArgs
    {
        public string ServerName { get; }
        public string Groupname { get; }
        public string ItemName { get; }
        public object State
        { 
            get 
            {
                // State gives the first of States, or a boxed -1 when States is empty.
                if(States.Length > 0)
                {
                    return States[0];
                }
                return -1;
            }
        }
        public object[] States { get; }
        public DataChangedEventArgs(string serverName, string groupName, string itemName, object[] states)
        {
            ServerName= serverName;
            Groupname= groupName;
            ItemName= itemName;
            States = states;
        }
    }
}
