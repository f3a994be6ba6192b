// Stands in for the EasyModbusTCP package, which NuGet does not serve here: the exceptions
// that OPCServer catches, one for each Modbus exception code it tells apart, and one for a lost link.
using System;

namespace EasyModbus.Exceptions
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message) { }
    }

    public class FunctionCodeNotSupportedException : Exception
    {
        public FunctionCodeNotSupportedException(string message) : base(message) { }
    }

    public class StartingAddressInvalidException : Exception
    {
        public StartingAddressInvalidException(string message) : base(message) { }
    }

    public class QuantityInvalidException : Exception
    {
        public QuantityInvalidException(string message) : base(message) { }
    }
}
