/*
 * Supplies the string Id inherited by every model deriving from it.
 */
namespace TerProAdmModule.ApiModels
{
    public class BaseEntity
    {
        public BaseEntity()
        {
        }

        public string Id { get; set; }
    }
}
