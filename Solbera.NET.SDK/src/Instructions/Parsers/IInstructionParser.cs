/*
 * Converts between raw packet bytes and InstructionPkg, with each direction returning an error
 * code and a message.
 */
using System;

namespace Solbera.NET.SDK.Instructions.Parsers
{
    internal interface IInstructionParser
    {
        Tuple<NetSpectrometerErrorCode, string> BytesToPackage(byte[] bytes, int length, out InstructionPkg package);
        Tuple<NetSpectrometerErrorCode, string> PackageToBytes(InstructionPkg package, out byte[] bytes);
    }
}
