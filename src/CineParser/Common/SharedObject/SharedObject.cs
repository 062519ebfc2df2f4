/*
 * Base contracts and shared parts of the stored models. IEntity supplies the Id that MongoFactory
 * uses as _id, INamedEntity adds the display name used by search records, and FilmBase holds the
 * id, link and name common to films.
 */
using Common.SharedObject.PersonBases;

namespace Common.SharedObject
{
    public interface IEntity
    {
        string Id { get; set; }
    }

    public interface INamedEntity : IEntity
    {
        string GetName();
    }

    public class FilmBase : IEntity
    {
        public string Id { get; set; }

        public string Link { get; set; }

        public string Name { get; set; }
    }

    public class EvaluatePack
    {
        public List<EvaluatedElement> EvaluateElements { get; set; }
    }

    public class EvaluatedElement
    {
        public List<EvaluatedItem> Items { get; set; }
    }

    public class EvaluatedItem
    {
        public Guid? Id { get; set; }

        public string Noter { get; set; }

        /// <summary>
        /// Not nullable, so an unset date is stored as DateTime.MinValue.
        /// </summary>
        public DateTime Date { get; set; }
    }

    public class LikedRole
    {
        public Guid? Id { get; set; }

        public PersonBase Person { get; set; }

        public DateTime? Date { get; set; }
    }

    public enum ElementFilmType
    {
        ALREADYSEEN_LOVED
    }
}
