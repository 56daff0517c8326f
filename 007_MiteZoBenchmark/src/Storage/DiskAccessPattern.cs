/*
 * Names sequential and random 4K read and write disk tests.
 */
namespace MiteZo.Benchmark.Storage;

public enum DiskAccessPattern
{
    SequentialRead,
    SequentialWrite,
    RandomRead4K,
    RandomWrite4K
}
