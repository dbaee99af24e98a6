/*
 * Block kinds as enum members, numbered in steps of ten from 10 to 80.
 */
namespace Ralbedor.DataAccess.Domain
{
    public enum BLOCK_TYPES
    {
        TEXT = 10,
        IMAGE = 20,
        VIDEO = 30,
        CAD = 40,
        DRAWING = 50,
        CHART = 60,
        DSM = 70,
        TABLE = 80
    }
}
