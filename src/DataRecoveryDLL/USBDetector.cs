/*
 * Declares two callback signatures, each taking a sender and a partition letter string.
 */
namespace DataRecoveryDLL
{
    public delegate void USBDetechPartitionMountedEvent(object sender, string partitionLetter);
    public delegate void USBDetechPartitionRemovedEvent(object sender, string partitionLetter);
}
