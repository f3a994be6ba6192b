/*
 * Wraps one Modbus TCP client as a set of named items. A poll thread reads every Read item each
 * period, decodes its bits or registers into the item's Value, and raises OnDataChanged when a
 * value's text differs from the one last kept in ItemValue. Read and Write serve callers on other
 * threads and use the same decode and encode helpers. The poll thread and those calls share the
 * client through the busy flag taken in IsBusy, so only one of them talks to the device at a time.
 * Connect must run before polling or reads, and a later Connect restarts polling after Stop or
 * Release.
 */
using EasyModbus;
using EasyModbus.Exceptions;
using JALMENO.MCP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JALMENO.ModbusOPC
{
    /// <summary>
    /// Handlers run on the poll thread inside a pass, so a slow handler delays the remaining items
    /// and the next period.
    /// </summary>
    public delegate void DataChangedEventHandler(Object sender, DataChangedEventArgs e);
    /// <summary>
    /// 1、通过IP和端口,创建OPCServer
    /// 2、配置OPC服务下的OPCItem,为OPCServer配置OPC项集合。
    /// 3、Connect()
    /// </summary>
    public class OPCServer
    {
        public event DataChangedEventHandler OnDataChanged;
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 502;
        public ModbusClient Plc { get; private set; }
        public string ServerName { get; }

        /// <summary>
        /// Read only by Connect, so a change takes effect at the next Connect; it stays 0 unless
        /// set, since the constructor does not take it.
        /// </summary>
        public byte SlaveId { get; set; }
        private bool StopMoniter { get; set; } = false;
        /// <summary>
        /// Cleared before each connect attempt and set after success; the poll loop checks it
        /// before every item.
        /// </summary>
        public bool Connected { get; set; }

        private int updateRate = 100;
        /// <summary>
        /// Clamped into 10..10000 ms: 5 becomes 10, 20000 becomes 10000, and 250 is kept. The
        /// constructor also goes through this setter.
        /// </summary>
        public int UpdateRate
        {
            get { return updateRate; }
            set
            {
                if (value < 10)
                {
                    updateRate = 10;
                }
                else if (value > 10000)
                {
                    updateRate = 10000;
                }
                else
                {
                    updateRate = value;
                }
            }
        }
        // 监听时的OPC项集合
        public List<OpcItem> MoniterItems { get; private set; } = new List<OpcItem>();
        // OPC项名与OPC项集合
        public Dictionary<string, OpcItem> ItemDic { get; private set; } = new Dictionary<string, OpcItem>();

        /// <summary>
        /// 读写项键值对，项名：值
        /// </summary>
        public Dictionary<string, object> ItemValue { get; set; } = new Dictionary<string, object>();

        private List<OpcItem> opcItems;
        public List<OpcItem> OpcItems
        {
            get { return opcItems; }
            set
            {
                opcItems = value;
                // A null or empty list is stored, but ItemDic, ItemValue and MoniterItems keep
                // their earlier contents.
                if (value != null && value.Count > 0)
                {
                    ItemDic.Clear();
                    ItemValue.Clear();
                    foreach (var item in value)
                    {
                        // A repeated ItemName makes Add throw an ArgumentException, leaving both
                        // dictionaries holding only the items before it. ItemValue starts from
                        // each item's Value, the baseline that the first change check compares
                        // against.
                        ItemDic.Add(item.ItemName, item);
                        ItemValue.Add(item.ItemName, item.Value);
                    }
                    var moniterItems = opcItems.Where(r => r.ItemType == ItemType.Read);
                    // Replaced only when at least one Read item exists, so a list of only Write
                    // items leaves the previous poll list in place.
                    if (moniterItems != null && moniterItems.Count() > 0)
                    {
                        // A new list, so that a poll pass still walking the old one is not disturbed.
                        MoniterItems = new List<OpcItem>(moniterItems);
                    }
                }
            }
        }
        public OPCServer(string serverName, string ip, int port, int updateRate, List<OpcItem> opcItems)
        {
            ServerName = serverName;
            IP = ip;
            Port = port;
            UpdateRate = updateRate;
            OpcItems = opcItems;
        }

        /// <summary>
        /// 连接服务器,并启动监听任务。
        /// </summary>
        public void Connect()
        {
            try
            {
                Connected = false;
                // A fresh client is built on every call, and the one from an earlier call is closed;
                // UnitIdentifier must be set before Connect so requests go to the configured slave.
                Plc?.Disconnect();
                Plc = new ModbusClient(IP, Port);
                Plc.UnitIdentifier = SlaveId;
                Plc.Connect();
                Connected = true;
                Logger.Info($"【{ServerName}】{IP}连接成功。");
                // Each successful call starts a poll thread, also after Release or Stop; a loop from an
                // earlier call ends at its next turn, as only the newest thread keeps polling.
                StopMoniter = false;
                if (IsRunMonitor)
                {
                    monitorThread = new Thread(ItemMoniter) { IsBackground = true };
                    monitorThread.Start();
                }
                Logger.Info($"【{ServerName}】监听{MoniterItems?.Count}项成功。");
            }
            catch (Exception ex)
            {
                // Any failure is logged and rethrown as a plain Exception that carries only the
                // message, so callers see neither the original type nor an inner exception;
                // Connected stays false.
                var msg = $"【{ServerName}】{IP}连接失败，{ex.Message}";
                Logger.Error(msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// 断开连接，释放资源
        /// </summary>
        public void Release()
        {
            // Any error from Disconnect is swallowed, so Release does not throw.
            try
            {
                // Only raises the stop flag; the poll thread ends after its current pass and
                // sleep, which may run after Disconnect, but does not reopen the link.
                Stop();
                Plc?.Disconnect();
            }
            catch { }
        }

        /// <summary>
        /// 停止监听。
        /// </summary>
        public void Stop()
        {
            // Connect clears the flag again.
            StopMoniter = true;
        }

        /// <summary>
        /// 重试连接
        /// </summary>
        private void TryOpen()
        {
            try
            {
                // This wait runs while the poll loop holds the busy flag, so Read and Write
                // callers spin at least this long.
                Thread.Sleep(1000);
                // After Release or Stop the link stays closed.
                if (StopMoniter)
                {
                    return;
                }
                Connected = false;
                // Reconnects the same client object, keeping its unit identifier, rather than
                // building a new one as Connect does. A failure is swallowed and leaves Connected
                // false, so the next item or pass tries again.
                Plc.Connect();
                Connected = true;
                Logger.Info($"【{ServerName}】{Plc.IPAddress}重新连接成功。");
            }
            catch { }
        }
        /// <summary>
        /// True while one thread owns the client; it is taken only through IsBusy and cleared by
        /// whichever thread took it.
        /// </summary>
        private bool busy = false;
        private Thread monitorThread;
        private bool IsRunMonitor = true;

        /// <summary>
        /// 监听项
        /// </summary>
        private void ItemMoniter()
        {
            while (!StopMoniter && monitorThread == Thread.CurrentThread)
            {
                // IsBusy tells the loop that a Read or Write from another thread is using the
                // client, and this pass waits one period; when false, the loop holds the flag.
                if (IsBusy())
                {
                    Thread.Sleep(updateRate);
                }
                else
                {
                    // Each item is read and checked inside its own try, so a failing item is
                    // logged and the rest of the pass still runs, all while the busy flag stays
                    // held.
                    foreach (var item in MoniterItems)
                    {
                        try
                        {
                            // The message thrown here contains one of the words tested in the
                            // general catch below, so while the link is down every item leads to
                            // another TryOpen.
                            if (!Connected)
                            {
                                throw new Exception($"【{ServerName}】连接已断开。");
                            }
                            if (item.RegisterType == RegisterType.Coils)
                            {
                                // Coils and discrete inputs give bool arrays, passed as the bool
                                // buffer with no register array.
                                var values = Plc.ReadCoils(item.StartAddress, item.ItemCount);
                                SetItemValue(item, null, values);
                                DataChangeCheck(item);
                            }
                            else if (item.RegisterType == RegisterType.Discreteinputs)
                            {
                                var values = Plc.ReadDiscreteInputs(item.StartAddress, item.ItemCount);
                                SetItemValue(item, null, values);
                                DataChangeCheck(item);
                            }
                            else if (item.RegisterType == RegisterType.Inputregisters)
                            {
                                // Two 16-bit registers per value: an item with ItemCount 2 reads 4
                                // registers starting at StartAddress.
                                if (item.ItemValueType == ItemValueType.DINT || item.ItemValueType == ItemValueType.REAL)
                                {
                                    var intValues = Plc.ReadInputRegisters(item.StartAddress, item.ItemCount * 2);
                                    SetItemValue(item, intValues);
                                    DataChangeCheck(item);
                                }
                                else
                                {
                                    var intValues = Plc.ReadInputRegisters(item.StartAddress, item.ItemCount);
                                    SetItemValue(item, intValues);
                                    DataChangeCheck(item);
                                }
                            }
                            else
                            {
                                // This last branch handles holding registers, the only
                                // RegisterType member left.
                                if (item.ItemValueType == ItemValueType.DINT || item.ItemValueType == ItemValueType.REAL)
                                {
                                    var intValues = Plc.ReadHoldingRegisters(item.StartAddress, item.ItemCount * 2);
                                    SetItemValue(item, intValues);
                                    DataChangeCheck(item);
                                }
                                else
                                {
                                    var intValues = Plc.ReadHoldingRegisters(item.StartAddress, item.ItemCount);
                                    SetItemValue(item, intValues);
                                    DataChangeCheck(item);
                                }
                            }
                        }
                        catch (ConnectionException)
                        {
                            // Only a lost link triggers a reconnect; the address, function code
                            // and quantity errors below concern one item and are only logged.
                            Logger.Error($"【{ServerName}】{Plc.IPAddress}监听异常,连接已断开。");
                            TryOpen();
                        }
                        catch (StartingAddressInvalidException)
                        {
                            Logger.Error($"【{ServerName}】{Plc.IPAddress}监听异常,项{item.ItemName}的地址无效。");
                        }
                        catch (FunctionCodeNotSupportedException)
                        {
                            Logger.Error($"【{ServerName}】{Plc.IPAddress}监听异常,项{item.ItemName}的命令代码不支持。");
                        }
                        catch (QuantityInvalidException)
                        {
                            Logger.Error($"【{ServerName}】{Plc.IPAddress}监听异常,项{item.ItemName}的读取元素个数无效。");
                        }
                        catch (Exception ex)
                        {
                            var msg = $"【{ServerName}】{Plc.IPAddress}监听异常,{ex.Message}";
                            Logger.Error(msg);
                            // Other exceptions lead to a reconnect only when their message
                            // contains one of these two words, which includes the not-connected
                            // message thrown above.
                            if (msg.Contains("连接") || msg.Contains("中止"))
                            {
                                TryOpen();
                            }
                        }
                    }
                    // Handed back before the sleep so Read and Write can use the client between
                    // passes. A period is the pass time plus UpdateRate: three items taking 20 ms
                    // each with UpdateRate 100 start passes about 160 ms apart.
                    busy = false;
                    Thread.Sleep(UpdateRate);
                }
            }
        }

        /// <summary>
        /// 数据改变后的处理
        /// </summary>
        /// <param name="item"></param>
        private void DataChangeCheck(OpcItem item)
        {
            var key = item.ItemName;
            // Only names added by the OpcItems setter are checked; any other item raises nothing.
            if (ItemValue.ContainsKey(key))
            {
                // SetItemValue stores an array when an item decodes to zero or several values, and
                // a scalar for exactly one.
                if (item.Value is Array arr)
                {
                    var states = arr.OfType<object>().ToArray();
                    var oldArr = ItemValue[key] as Array;
                    // A missing earlier array, such as a null baseline from the item list, counts
                    // as a change and fires once.
                    if (oldArr == null)
                    {
                        ItemValue[key] = item.Value;
                        OnDataChanged?.Invoke(this, new DataChangedEventArgs(ServerName, "", ItemDic[key].ItemName, states));
                        return;
                    }
                    // Elements are compared by their text, so a REAL that stays 1.5 fires nothing,
                    // while one element changing from False to True fires once and ends the loop.
                    // The stored array is never altered afterwards, because SetItemValue builds a
                    // new array on every read.
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (arr.GetValue(i).ToString() != oldArr.GetValue(i).ToString())
                        {
                            ItemValue[key] = item.Value;
                            OnDataChanged?.Invoke(this, new DataChangedEventArgs(ServerName, "", ItemDic[key].ItemName, states));
                            return;
                        }
                    }
                }
                else
                {
                    var oldValue = ItemValue[key];
                    // A null baseline always counts as a change; otherwise the text decides, so 12
                    // to 12 fires nothing and 12 to 13 fires.
                    if (oldValue == null || item.Value.ToString() != oldValue.ToString())
                    {
                        ItemValue[key] = item.Value;
                        // The single value is wrapped in a one-element array, so State returns it.
                        OnDataChanged?.Invoke(this, new DataChangedEventArgs(ServerName, "", ItemDic[key].ItemName, new object[] { item.Value }));
                    }
                }
            }
        }

        /// <summary>
        /// 读取OPC项
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public object Read(OpcItem item)
        {
            // The spin below takes the busy flag without sleeping, so it can wait out a whole poll
            // pass, including any reconnect wait. Both the success path and the failure path
            // release the flag.
            try
            {
                while (IsBusy()) { };

                int[] values = null;
                bool[] boolsValues = null;
                
                if (item.RegisterType == RegisterType.Coils)
                {
                    boolsValues = Plc.ReadCoils(item.StartAddress, item.ItemCount);
                }
                else if (item.RegisterType == RegisterType.Discreteinputs)
                {
                    boolsValues = Plc.ReadDiscreteInputs(item.StartAddress, item.ItemCount);
                }
                else if (item.RegisterType == RegisterType.Inputregisters)
                {
                    if(item.ItemValueType == ItemValueType.REAL || item.ItemValueType == ItemValueType.DINT)
                    {
                        values = Plc.ReadInputRegisters(item.StartAddress, item.ItemCount * 2);
                    }
                    else
                    {
                        values = Plc.ReadInputRegisters(item.StartAddress, item.ItemCount);
                    }
                }
                else if (item.RegisterType == RegisterType.Holdingregisters)
                {
                    if(item.ItemValueType == ItemValueType.REAL || item.ItemValueType == ItemValueType.DINT)
                    {
                        values = Plc.ReadHoldingRegisters(item.StartAddress, item.ItemCount * 2);
                    }
                    else
                    {
                        values = Plc.ReadHoldingRegisters(item.StartAddress, item.ItemCount);
                    }
                }
                // Released before decoding, since SetItemValue only uses the arrays already read.
                // Read updates item.Value but not ItemValue and raises no event, so the next poll
                // pass decides whether a change is reported.
                busy = false;
                SetItemValue(item, values, boolsValues);
                return item.Value;
            }
            catch (Exception ex)
            {
                busy = false;
                var msg = $"【{ServerName}】读OPC数据项{item.ItemName}失败，原因：{ex.Message}";
                Logger.Error(msg);
                // Rethrown with the server and item names in the text; the original exception type
                // is not kept.
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// 写入OPC项
        /// </summary>
        /// <param name="item"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Write(OpcItem item, object value)
        {
            // Runs before the busy flag is taken and outside the try, so a mismatch, such as three
            // values for an item with ItemCount 2, throws without being logged or rewrapped.
            // Scalars pass unchecked.
            ValidateLength(item, value);
            try
            {
                while (IsBusy()) { };
                // The converted value feeds only the register path; BOOL writes convert the raw
                // value again in GetWriteBoolBuffer.
                var checkedValue = CheckValueType(item, value);

                if (item.ItemValueType == ItemValueType.BOOL)
                {
                    var boolsValues = GetWriteBoolBuffer(item, value);
                    if (item.RegisterType == RegisterType.Coils)
                    {
                        // One bit goes out as a single-coil write and several as a multiple-coil
                        // write.
                        if (boolsValues.Length == 1)
                        {
                            Plc.WriteSingleCoil(item.StartAddress, boolsValues[0]);
                        }
                        else
                        {
                            Plc.WriteMultipleCoils(item.StartAddress, boolsValues);
                        }
                    }
                    else
                    {
                        throw new Exception("寄存器类型不支持读入。");
                    }
                }
                else
                {
                    int[] values = GetWriteBuffer(item, checkedValue);
                    if (item.RegisterType == RegisterType.Inputregisters)
                    {
                        throw new Exception("寄存器类型不支持读入。");
                    }
                    else if (item.RegisterType == RegisterType.Holdingregisters)
                    {
                        // An INT scalar yields one register and a single-register write. DINT and
                        // REAL always yield two registers each, so even one value goes through
                        // WriteMultipleRegisters.
                        if (values.Length == 1)
                        {
                            Plc.WriteSingleRegister(item.StartAddress, values[0]);
                        }
                        else
                        {
                            Plc.WriteMultipleRegisters(item.StartAddress, values);
                        }
                    }
                }
                busy = false;
                // Failures throw instead, so the result is true whenever the call returns.
                return true;
            }
            catch (Exception ex)
            {
                busy = false;
                var msg = $"【{ServerName}】写OPC数据项{item.ItemName}失败，原因： {ex.Message}";
                Logger.Error(msg);
                throw new Exception(msg);
            }
        }

        #region ================ 辅助方法 ================

        //数组长度验证
        private void ValidateLength(OpcItem opcItem, object value)
        {
            if (value is Array arr)
            {
                if (opcItem.ItemCount != arr.Length)
                {
                    throw new Exception($"【{ServerName}】写入数据长度={arr.Length}不匹配项长度={opcItem.ItemCount}");
                }
            }
        }

        /// <summary>
        /// 数据类型检验
        /// </summary>
        /// <param name="opcItem"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private object CheckValueType(OpcItem opcItem, object value)
        {
            // Arrays whose first element already has the target type pass through unchanged. An
            // object[], or an array of another element type, is converted element by element, so
            // an int[] for an INT item becomes a short[]. A scalar string "12" becomes 12. An
            // out-of-range value such as 40000 for INT makes Convert throw an OverflowException,
            // which Write rewraps.
            object checkedValue = value;
            switch (opcItem.ItemValueType)
            {
                case ItemValueType.INT:
                    if (value is Array arr1)
                    {
                        if (arr1.GetValue(0).GetType() != typeof(Int16) || arr1 is object[])
                        {
                            checkedValue = arr1.OfType<object>().Select(r => Convert.ToInt16(r)).ToArray();
                        }
                    }
                    else
                    {
                        checkedValue = Convert.ToInt16(value);
                    }
                    break;
                case ItemValueType.DINT:
                    if (value is Array arr2)
                    {
                        if (arr2.GetValue(0).GetType() != typeof(Int32) || arr2 is object[])
                        {
                            checkedValue = arr2.OfType<object>().Select(r => Convert.ToInt32(r)).ToArray();
                        }
                    }
                    else
                    {
                        checkedValue = Convert.ToInt32(value);
                    }
                    break;
                case ItemValueType.REAL:
                    if (value is Array arr3)
                    {
                        if (arr3.GetValue(0).GetType() != typeof(Single) || arr3 is object[])
                        {
                            checkedValue = arr3.OfType<object>().Select(r => Convert.ToSingle(r)).ToArray();
                        }
                    }
                    else
                    {
                        checkedValue = Convert.ToSingle(value);
                    }
                    break;
                case ItemValueType.BOOL:
                    if (value is Array arr4)
                    {
                        if (arr4.GetValue(0).GetType() != typeof(bool) || arr4 is object[])
                        {
                            checkedValue = arr4.OfType<object>().Select(r => Convert.ToBoolean(r)).ToArray();
                        }
                    }
                    else
                    {
                        checkedValue = Convert.ToBoolean(value);
                    }
                    break;
                case ItemValueType.String:
                    // Left as given; GetWriteBuffer turns it into text with ToString.
                    checkedValue = value;
                    break;
            }
            return checkedValue;
        }

        /// <summary>
        /// 赋值
        /// </summary>
        /// <param name="opcItem"></param>
        /// <param name="values"></param>
        /// <param name="boolsValues"></param>
        private void SetItemValue(OpcItem opcItem, int[] values, bool[] boolsValues = null)
        {
            List<object> newValues = new List<object>();
            if (opcItem.ItemValueType == ItemValueType.String)
            {
                // The whole register array decodes from offset 0 into one string, so a String item
                // yields a single Value whatever its ItemCount.
                newValues.Add(ModbusClient.ConvertRegistersToString(values, 0, values.Length));
            }
            else
            {
                // For DINT and REAL, value i comes from registers 2i and 2i+1, combined in
                // item.Order. With ItemCount 2, registers 0-1 make the first value and registers
                // 2-3 the second.
                for (int i = 0; i < opcItem.ItemCount; i++)
                {
                    if (opcItem.ItemValueType == ItemValueType.INT)
                    {
                        // INT keeps each register as read, as an int.
                        newValues.Add(values[i]);
                    }
                    else if (opcItem.ItemValueType == ItemValueType.DINT)
                    {
                        newValues.Add(ModbusClient.ConvertRegistersToInt(values.Skip(i * 2).Take(2).ToArray(), opcItem.Order));
                    }
                    else if (opcItem.ItemValueType == ItemValueType.REAL)
                    {
                        newValues.Add(ModbusClient.ConvertRegistersToFloat(values.Skip(i * 2).Take(2).ToArray(), opcItem.Order));
                    }
                    else if (opcItem.ItemValueType == ItemValueType.BOOL)
                    {
                        newValues.Add(boolsValues[i]);
                    }
                }
            }
            // Exactly one value is stored as a scalar and any other count as a new object[];
            // DataChangeCheck picks its comparison by this shape.
            if (newValues.Count == 1)
            {
                opcItem.Value = newValues[0];
            }
            else
            {
                opcItem.Value = newValues.ToArray();
            }
        }

        /// <summary>
        /// 写入数据转换成缓冲区
        /// </summary>
        /// <param name="opcItem"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int[] GetWriteBuffer(OpcItem opcItem, object value)
        {
            List<int> writeBuffer = new List<int>();
            // The text's registers are written whatever the ItemCount is.
            if (opcItem.ItemValueType == ItemValueType.String)
            {
                writeBuffer.AddRange(ModbusClient.ConvertStringToRegisters(value.ToString()));
                return writeBuffer.ToArray();
            }
            if (value is Array arr)
            {
                // Elements get the same per-type encoding as a scalar and are appended in order,
                // so a DINT array [1, 2] gives four registers.
                for (int i = 0; i < arr.Length; i++)
                {
                    if (opcItem.ItemValueType == ItemValueType.INT)
                    {
                        writeBuffer.Add(Convert.ToInt32(arr.GetValue(i)));
                    }
                    else if (opcItem.ItemValueType == ItemValueType.DINT)
                    {
                        writeBuffer.AddRange(ModbusClient.ConvertIntToRegisters(Convert.ToInt32(arr.GetValue(i)), opcItem.Order));
                    }
                    else if (opcItem.ItemValueType == ItemValueType.REAL)
                    {
                        writeBuffer.AddRange(ModbusClient.ConvertFloatToRegisters(Convert.ToSingle(arr.GetValue(i)), opcItem.Order));
                    }
                }
            }
            else
            {
                if (opcItem.ItemValueType == ItemValueType.INT)
                {
                    writeBuffer.Add(Convert.ToInt32(value));
                }
                else if (opcItem.ItemValueType == ItemValueType.DINT)
                {
                    writeBuffer.AddRange(ModbusClient.ConvertIntToRegisters(Convert.ToInt32(value), opcItem.Order));
                }
                else if (opcItem.ItemValueType == ItemValueType.REAL)
                {
                    writeBuffer.AddRange(ModbusClient.ConvertFloatToRegisters(Convert.ToSingle(value), opcItem.Order));
                }
            }
            return writeBuffer.ToArray();
        }
        private bool[] GetWriteBoolBuffer(OpcItem opcItem, object value)
        {
            List<bool> writeBuffer = new List<bool>();

            if (value is Array arr)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    // Convert.ToBoolean maps 0 to false and nonzero numbers to true, and accepts
                    // only "True" or "False" text. A scalar gives a one-element buffer.
                    writeBuffer.Add(Convert.ToBoolean(arr.GetValue(i)));
                }
            }
            else
            {
                writeBuffer.Add(Convert.ToBoolean(value));
            }
            return writeBuffer.ToArray();
        }
        /// <summary>
        /// Takes the flag when it is free, under the lock, so that only one thread at a time gets
        /// false; the flag is handed back by setting busy to false.
        /// </summary>
        private bool IsBusy()
        {
            lock (lockObj)
            {
                if (busy)
                {
                    return true;
                }
                busy = true;
                return false;
            }
        }
        /// <summary>
        /// Guards only the check-and-take in IsBusy; releasing the flag is a plain write of false.
        /// </summary>
        private object lockObj = new object();
        #endregion
    }
}
