/*
 * Free-space report. AvailableFreeSpaceMB truncates when dividing bytes by 1048576, so 1572864
 * bytes shows as 1.
 */
namespace RadZen.Common.Storage.Models;

public class StorageStatusModel
{
    private const long MB = 1048576;

    public string StorageType { get; set; }

    public bool IsUnlimitedStorageCapacity { get; set; }

    public long AvailableFreeSpace { get; set; }

    public long AvailableFreeSpaceMB => AvailableFreeSpace / MB;
}
