/*
 * Lists five storage areas as named integer values from zero to four.
 */
namespace LORRETOR.Parser
{
    public enum StorageType
    {
        ROM_MEMORY = 0,
        RAM_MEMORY = 1,
        CUSTOMER_SETTINGS = 2,
        FACTORY_SETTINGS = 3,
        EXTENDED_SETTINGS = 4
    }
}
