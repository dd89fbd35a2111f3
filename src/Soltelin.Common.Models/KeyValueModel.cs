/*
 * Generic pair of a string key with a value of type T.
 */
namespace Soltelin.Common.Models
{
    public class KeyValueModel<T>
    {
        public string Key { get; set; }
        public T Value { get; set; }
    }
}
