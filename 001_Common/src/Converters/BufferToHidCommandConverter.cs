/*
 * Parses a received HID report into a HidCommandModel. Byte 0 is a length that counts the command
 * byte, the two parameter bytes and the data. Byte 1 is the command, bytes 2–3 are a big-endian
 * parameter, and the payload follows.
 */
using System;
using Common.Exceptions;
using Common.Models;

namespace Common.Converters
{
    public static class BufferToHidCommandConverter
    {
        public static HidCommandModel Convert(byte[] buffer)
        {
            // Four bytes or fewer leave no room for any payload, and this case is treated as the
            // USB connection being closed.
            if (buffer.Length <= 4)
                throw new CommunicationClosedViaPluggedUSBPortException();

            // DataCounter is buffer[0] minus 3, capped by the bytes actually present and never
            // below zero. For example, buffer[0]=10 in a 64-byte buffer gives 7.
            HidCommandModel hidCommandModel = new HidCommandModel
            {
                Command = buffer[1],
                Parameter = (ushort)(buffer[2] * 256 + buffer[3]),
                DataCounter = (byte) Math.Max(0, Math.Min(buffer[0] - 3, buffer.Length - 4))
            };
            
            hidCommandModel.Data = new byte[hidCommandModel.DataCounter];
            
            for (var i = 0; i < hidCommandModel.DataCounter; i++)
            {
                hidCommandModel.Data[i] = buffer[4 + i];
            }

            return hidCommandModel;
        }
    }
}
