"""Stand-in for the PLC: a Modbus TCP slave on Debian's python3-pymodbus (3.0).

Listens on 127.0.0.1 at the port given as the first argument (default 5020) and answers any
unit id, and can be started again on the same port at once. One block of 1000 coils and one of
1000 holding registers, addressed from 0, all zero at the start; the discrete inputs read the
coils and the input registers read the holding registers, as if the outputs were wired back to
the inputs.
Run it with /usr/bin/python3 stubs/plc.py [port].
"""
import sys

from pymodbus.datastore import (ModbusSequentialDataBlock, ModbusServerContext,
                                ModbusSlaveContext)
from pymodbus.server import StartTcpServer

port = int(sys.argv[1]) if len(sys.argv) > 1 else 5020
coils = ModbusSequentialDataBlock(0, [0] * 1000)
registers = ModbusSequentialDataBlock(0, [0] * 1000)
slave = ModbusSlaveContext(di=coils, co=coils, ir=registers, hr=registers, zero_mode=True)
StartTcpServer(context=ModbusServerContext(slaves=slave, single=True), address=("127.0.0.1", port),
               allow_reuse_address=True)
