// Stand-in for AutoMapper's old static API (Mapper.CreateMap, ForMember, ReverseMap, Mapper.Map), which no served AutoMapper version has.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace AutoMapper
{
    public interface IMemberConfigurationExpression<TSource>
    {
        void MapFrom<TMember>(Expression<Func<TSource, TMember>> sourceMember);
    }

    public interface IMappingExpression<TSource, TDestination>
    {
        IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember, Action<IMemberConfigurationExpression<TSource>> memberOptions);
        IMappingExpression<TDestination, TSource> ReverseMap();
    }

    public static class Mapper
    {
        private static readonly ConcurrentDictionary<Tuple<Type, Type>, TypeMap> Maps = new ConcurrentDictionary<Tuple<Type, Type>, TypeMap>();

        public static IMappingExpression<TSource, TDestination> CreateMap<TSource, TDestination>()
        {
            return (TypeMap<TSource, TDestination>)Maps.GetOrAdd(Tuple.Create(typeof(TSource), typeof(TDestination)), _ => new TypeMap<TSource, TDestination>());
        }

        public static TDestination Map<TDestination>(object source)
        {
            return (TDestination)Map(source, typeof(TDestination));
        }

        private static object Map(object source, Type destinationType)
        {
            if (source == null || destinationType.IsInstanceOfType(source))
            {
                return source;
            }
            var map = Maps.FirstOrDefault(m => m.Key.Item2 == destinationType && m.Key.Item1.IsInstanceOfType(source)).Value;
            if (map == null)
            {
                throw new InvalidOperationException($"Missing map from {source.GetType()} to {destinationType}");
            }
            var destination = Activator.CreateInstance(destinationType);
            foreach (var property in destinationType.GetProperties().Where(p => p.CanWrite))
            {
                object value;
                if (map.Members.TryGetValue(property.Name, out var member))
                {
                    value = member(source);
                }
                else
                {
                    // Only a source property of the same name, ignoring case, is read here, while
                    // AutoMapper also flattens, filling CustomerName from Customer.Name; such a
                    // property stays unset here.
                    var sourceProperty = source.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (sourceProperty == null)
                    {
                        continue;
                    }
                    value = sourceProperty.GetValue(source);
                }
                // A null source value leaves the destination property at its default here, while
                // AutoMapper by default maps a null source collection to an empty one.
                if (value != null)
                {
                    property.SetValue(destination, Convert(value, property.PropertyType));
                }
            }
            return destination;
        }

        private static object Convert(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            if (value is IEnumerable items && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items)
                {
                    list.Add(Map(item, type.GetGenericArguments()[0]));
                }
                return list;
            }
            return System.Convert.ChangeType(value, type);
        }

        private class TypeMap
        {
            public readonly ConcurrentDictionary<string, Func<object, object>> Members = new ConcurrentDictionary<string, Func<object, object>>();
        }

        private class TypeMap<TSource, TDestination> : TypeMap, IMappingExpression<TSource, TDestination>
        {
            private readonly ConcurrentDictionary<string, string> _plainMembers = new ConcurrentDictionary<string, string>();

            public IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember, Action<IMemberConfigurationExpression<TSource>> memberOptions)
            {
                var body = destinationMember.Body is UnaryExpression unary ? unary.Operand : destinationMember.Body;
                var name = ((MemberExpression)body).Member.Name;
                var options = new MemberConfiguration<TSource>();
                memberOptions(options);
                Members[name] = options.Value;
                if (options.SourceMember != null)
                {
                    _plainMembers[name] = options.SourceMember;
                }
                return this;
            }

            public IMappingExpression<TDestination, TSource> ReverseMap()
            {
                var reverse = (TypeMap<TDestination, TSource>)CreateMap<TDestination, TSource>();
                foreach (var member in _plainMembers)
                {
                    var property = typeof(TDestination).GetProperty(member.Key);
                    reverse.Members[member.Value] = destination => property.GetValue(destination);
                }
                return reverse;
            }
        }

        private class MemberConfiguration<TSource> : IMemberConfigurationExpression<TSource>
        {
            public Func<object, object> Value;
            public string SourceMember;

            public void MapFrom<TMember>(Expression<Func<TSource, TMember>> sourceMember)
            {
                var compiled = sourceMember.Compile();
                Value = source => compiled((TSource)source);
                if (sourceMember.Body is MemberExpression member && member.Expression is ParameterExpression)
                {
                    SourceMember = member.Member.Name;
                }
            }
        }
    }
}
