/*
 * The directory rename that Apply and Rollback use. A rename can fail for a moment while a
 * scanner or the exiting program still holds a file, so it is retried up to the constructor's
 * number of attempts with its delay between tries, and the last failure is rethrown.
 */
namespace CalsaZa.Update;

public sealed partial class UpdateInstaller
{
    private void Move(string source, string destination)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < _moveAttempts)
            {
                Thread.Sleep(_moveDelay);
            }
        }
    }
}
