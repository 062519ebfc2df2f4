/*
 * Person fields shared by every credit, and the actor variant, which adds a role and its
 * evaluations.
 */
namespace Common.SharedObject.PersonBases
{
    public class PersonBase : IEntity
    {
        public string Id { get; set; }

        public string FullName { get; set; }

        public string Link { get; set; }
    }

    public class Actor : PersonBase
    {
        public string Role { get; set; }

        public EvaluatedElement EvaluateElement { get; set; }
    }
}
