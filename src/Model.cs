/*
 * Describes one Modbus-backed item: which table it lives in, where it starts and how many values
 * it spans, how its registers decode through value type and word order, and whether it is polled
 * or written.
 */
using EasyModbus;

namespace JALMENO.ModbusOPC
{
    public enum ItemValueType
    {
        INT,
        DINT,
        REAL,
        BOOL,
        String
    }
    public enum RegisterType
    {
        Coils = 1,           // 线圈
        Discreteinputs = 2,  // 离散输入
        Holdingregisters = 3,// 保持寄存器
        Inputregisters = 4   // 输入寄存器
    }
    public enum ItemType
    {
        Read=0,
        Write=1
    }
    public class OpcItem
    {
        public string ItemName { get; set; }
        public ItemValueType ItemValueType { get; set; }
        public int StartAddress { get; set; }
        /// <summary>
        /// Counts values, not registers: DINT and REAL take two registers per value, so an
        /// ItemCount of 3 spans 6 registers.
        /// </summary>
        public int ItemCount { get; set; }
        public ItemType ItemType { get; set; }
        public string MarkPlcAddress { get; set; }
        public object Value { get; set; }
        public ModbusClient.RegisterOrder Order { get; set; }
        public RegisterType RegisterType { get; set; }
    }
}
