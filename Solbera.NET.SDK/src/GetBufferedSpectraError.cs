namespace Solbera.NET.SDK
{
    /// <summary>
    /// Outcome of GetBufferedSpectra and GetBufferedAllPixels.
    /// </summary>
    public enum GetBufferedSpectraError
    {
        NoError,
        StartAddressError,
        EndAddressError,
        BufferUnavailable,
        CommunicationError,
        UserCancel,
    }
}
