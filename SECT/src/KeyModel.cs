/*
 * Pairs a display name with a key string; ToString returns only the name, so list controls show
 * it.
 */
namespace SECT
{
    public class KeyModel
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public KeyModel(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
