/*
 * Builds a 64-byte HID report from a HidCommandModel, in the layout that
 * BufferToHidCommandConverter reads. The length byte is DataCounter + 3, followed by the command,
 * the parameter high byte then low byte, and the data.
 */
using System;
using Common.Models;

namespace Common.Converters
{
    public class HidCommandToBufferConverter
    {
        public static byte[] Convert(HidCommandModel command)
        {
            byte[] buffer = new byte[64];

            buffer[0] = (byte)(command.DataCounter + 3);
            buffer[1] = command.Command;
            buffer[2] = (byte) (command.Parameter >> 8);
            buffer[3] = (byte)command.Parameter;

            for (var i = 0; i < command.DataCounter; i++)
            {
                // Stops after 60 payload bytes so writes stay inside the 64-byte report.
                if(i + 4 >= 64)
                    break;

                buffer[4 + i] = command.Data[i];
            }

            return buffer;
        }
    }
}
