/*
 * Customer record with an integer Id, Name and City; ToString prints it as, for example, 1 Ada
 * (London).
 */
using Solvivia.Framework.Data;

namespace Example
{
    public class Customer : BaseDbEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string City { get; set; }

        public override string ToString()
        {
            return Id + " " + Name + " (" + City + ")";
        }
    }
}
