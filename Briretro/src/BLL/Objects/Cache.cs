/*
 * Serializable wrapper for one cached value; a null wrapper means a cache miss.
 */
using System;

namespace Briretro.BLL.Objects
{
    [Serializable]
    public class Cache
    {
        public Cache(object value)
        {
            Value = value;
        }

        public object Value { get; set; }
    }
}
