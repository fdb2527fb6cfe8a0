/*
 * A serializable pair with public, mutable Key and Value fields.
 */
using System;
namespace FTObjects
{
    [Serializable()]
    public struct KVP<K, V>
    {
        public K Key;

        public V Value;
    }

}
