/*
 * Declares an internal contract exposing a readable and writable integer Id.
 */
namespace Ralbedor.DataAccess.Domain
{
    interface IEntity
    {
        int Id { get; set; }
    }
}
