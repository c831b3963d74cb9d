/*
 * Reads fields, properties and one-string-argument methods of objects by name, using delegates
 * compiled from expression trees. Getter and CallString look up a cache keyed by runtime type and
 * then member name, and build a delegate only on a miss. The result is stored even when it is
 * null, so a name with no match is not searched again. Read and TryRead pass the target's runtime
 * type to Getter.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
namespace JusticeSuit
{
    public static class JusticeRuntimeMembers
    {
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// There is one cache per result type T, so the same name can map to different delegates
        /// depending on the T requested.
        /// </summary>
        static class Cache<T>
        { internal static readonly Dictionary<Type, Dictionary<string, Func<object,T>>> Types = new Dictionary<Type,Dictionary<string,Func<object,T>>>(); }
        static readonly Dictionary<Type, Dictionary<string, Func<object,string,object>>> Calls = new Dictionary<Type,Dictionary<string,Func<object,string,object>>>();

        public static Func<object,T> Getter<T>(Type type,string name)
        {
            Dictionary<string,Func<object,T>> byName;
            if(!Cache<T>.Types.TryGetValue(type,out byName))Cache<T>.Types.Add(type,byName=new Dictionary<string,Func<object,T>>());
            // A stored null is returned as it is and means that the type has no readable member of
            // that name for this T.
            Func<object,T> read;if(byName.TryGetValue(name,out read))return read;
            read=Build<T>(type,name);byName.Add(name,read);
            return read;
        }

        static Func<object,T> Build<T>(Type type,string name)
        {
            Func<object,T> build = null;
            FieldInfo field=type.GetField(name,Flags);
            PropertyInfo property=type.GetProperty(name,Flags);
            ParameterExpression target=Expression.Parameter(typeof(object),"target");
            UnaryExpression typed=Expression.Convert(target,type);
            Expression read=null;
            // A field counts only if T is assignable from its type; for example, Getter<float>
            // finds no reader for an int field, while Getter<object> boxes its value.
            if(field!=null && typeof(T).IsAssignableFrom(field.FieldType))
                read=Expression.Convert(Expression.Field(typed,field),typeof(T));
            if(property!=null && property.GetIndexParameters().Length==0
                && property.GetGetMethod(true)!=null && typeof(T).IsAssignableFrom(property.PropertyType))
            {
                Expression getter=Expression.Convert(Expression.Property(typed,property),typeof(T));
                // When both a field and a property match, a value-type T uses only the field, and
                // a reference T uses the property only when the field is null.
                read=read==null?getter:typeof(T).IsValueType?read:Expression.Coalesce(read,getter);
            }
            if(read!=null)
            { try { build=Expression.Lambda<Func<object,T>>(read,target).Compile(); }
                    catch { build=o=>{ object v=field?.GetValue(o) ?? property?.GetValue(o,null); return v is T value?value:default(T); }; } }
            return build;
        }

        public static object Read(object target,string name)
        {
            if(target == null) return null;
            Func<object,object> read = Getter<object>(target.GetType(),name);
            return read == null ? null : read(target);
        }

        public static bool TryRead<T>(object target,string name,out T value)
        {
            value=default(T);
            if(target==null)return false;
            Func<object,T> read=Getter<T>(target.GetType(),name);
            // False here means no matching member, not that the value was the default.
            if(read==null)return false;
            value=read(target);return true;
        }

        public static object CallString(object target,string name,string argument)
        {
            if(target==null)return null;
            Type type=target.GetType();Dictionary<string,Func<object,string,object>> byName;
            if(!Calls.TryGetValue(type,out byName))Calls.Add(type,byName=new Dictionary<string,Func<object,string,object>>());
            Func<object,string,object> call;if(!byName.TryGetValue(name,out call)){call=BuildCall(type,name);byName.Add(name,call);}
            return call==null?null:call(target,argument);
        }
        static Func<object,string,object> BuildCall(Type type,string name)
        {
            // Only a method with one string parameter and a non-void result is used; on a build
            // failure it is called through MethodInfo.Invoke instead.
            MethodInfo method=type.GetMethod(name,new[]{typeof(string)});
            if(method==null || method.ReturnType==typeof(void))return null;
            ParameterExpression o=Expression.Parameter(typeof(object),"target"),s=Expression.Parameter(typeof(string),"argument");
            try{return Expression.Lambda<Func<object,string,object>>(
                Expression.Convert(Expression.Call(Expression.Convert(o,type),method,s),typeof(object)),o,s).Compile();}
            catch{return (target,argument)=>method.Invoke(target,new object[]{argument});}
        }

        /// <summary>
        /// Only the caches for object, bool, float and int results are emptied; readers built for
        /// any other T stay cached.
        /// </summary>
        public static void Clear()
        { Cache<object>.Types.Clear();Cache<bool>.Types.Clear();
          Cache<float>.Types.Clear();Cache<int>.Types.Clear();Calls.Clear(); }
    }
}
