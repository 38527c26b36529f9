namespace Solbera.NET.SDK.Instructions
{
    /// <summary>
    /// One packet: its state byte, its operation byte and its data.
    /// </summary>
    internal class InstructionPkg
    {
        public byte StateCode { get; set; }
        public byte OperationCode { get; set; }
        public byte[] Data { get; set; } = new byte[0];
    }
}
