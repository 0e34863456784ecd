/*
 * Copies a readable stream into a writable one through one reused buffer, reporting the running
 * byte total after each chunk is written, until the source reaches its end.
 */
namespace ObraTo;

public static class StreamExtensions
{
    public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        if (!source.CanRead)
        {
            throw new ArgumentException("Has to be readable", nameof(source));
        }
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }
        if (!destination.CanWrite)
        {
            throw new ArgumentException("Has to be writable", nameof(destination));
        }
        if (bufferSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bufferSize));
        }

        var buffer = new byte[bufferSize];
        long totalBytesRead = 0;
        int bytesRead;
        // A read of 0 bytes means the end of the source; the token goes to both the read and the
        // write, so either call can stop the copy on cancellation.
        while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
        {
            await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
            totalBytesRead += bytesRead;
            // Reports the cumulative total, not the chunk size: chunks of 4096 and 1000 bytes
            // report 4096, then 5096.
            progress?.Report(totalBytesRead);
        }
    }
}
