/*
 * Provides the late-bound plumbing shared by the binding classes. It resolves a type from a
 * ProgID, holds one object of that type, and reaches its methods, properties and events by name
 * through reflection. Derived constructors call BindEvent, and the derived members use Execute and
 * the typed getters and setters, passing accessor names that NormalizePropertyName reduces to
 * property names. Exceptions from invoked methods and property setters are unwrapped, so callers
 * see the API's own exception.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace ESDrawEditorBinding
{
    public class ComObjectWrapper
    {
        protected Type ComType { get; }
        protected object ComObject { get; }

        public ComObjectWrapper(string ProgID, object ob = null)
        {
            ComType = Type.GetTypeFromProgID(ProgID);
            ComObject = ob == null ? Activator.CreateInstance(ComType) : ob;
        }

        /// <summary>
        /// Bind to event within the COM object. Event handler should be defined in inherited class with the same name.
        /// </summary>
        /// <param name="eventName"></param>
        protected void BindEvent(string eventName)
        {
            // If eventName is not an event of ComType, GetEvent returns null and the next line
            // throws a NullReferenceException.
            EventInfo myEvent = ComType.GetEvent(eventName);
            // This binds to an instance method named eventName on this object, so the derived
            // class needs a method of that name whose signature matches the event's delegate type.
            Delegate delResp = Delegate.CreateDelegate(myEvent.EventHandlerType, this, eventName);
            myEvent.AddEventHandler(ComObject, delResp);
        }

        /// <summary>
        /// Use reflection to execute function
        /// </summary>
        public object Execute(string methodName, params object[] args)
        {
            try
            {
                return ComType.InvokeMember(methodName,
                                 System.Reflection.BindingFlags.InvokeMethod,
                                 null,
                                 ComObject,
                                 args,
                                 CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException ex)
            {
                // unpack an inner exception thrown by the underlying DiagrammingAPI.dll system
                throw ex.InnerException;
            }
        }

        #region Getters
        /// <summary>
        /// For example, get_IsWindowOpen becomes IsWindowOpen. A name without either prefix, such
        /// as Initialize, is returned unchanged.
        /// </summary>
        static string NormalizePropertyName(string propName)
        {
            if (propName.StartsWith("get_", StringComparison.InvariantCulture) || propName.StartsWith("set_", StringComparison.InvariantCulture))
                return propName.Substring(4);
            return propName;
        }

        private object GetPropertyValue(string propName)
        {
            // An unknown name makes GetProperty return null, so this line throws. Exceptions from
            // the property getter are not unwrapped here, unlike in SetPropertyValue.
            return ComType.GetProperty(NormalizePropertyName(propName)).GetValue(ComObject, null);
        }

        public string GetStringProperty(string propName)
        {
            return GetPropertyValue(propName).ToString();
        }

        public bool GetBoolProperty(string propName)
        {
            // This is an unboxing cast, so the value must be exactly a bool, as it must be an int
            // in GetIntProperty. Otherwise it throws, and a null value throws as well.
            return (bool)GetPropertyValue(propName);
        }

        public int GetIntProperty(string propName)
        {
            return (int)GetPropertyValue(propName);
        }
        #endregion

        #region Setters
        private void SetPropertyValue(string propName, object propValue)
        {
            try
            {
                ComType.GetProperty(NormalizePropertyName(propName)).SetValue(ComObject, propValue);
            }
            catch (TargetInvocationException ex)
            {
                // unpack an inner exception thrown by the underlying DiagrammingAPI.dll system
                throw ex.InnerException;
            }

        }

        public void SetIntProperty(string propName, int propValue)
        {
            SetPropertyValue(propName, propValue);
        }

        public void SetBoolProperty(string propName, bool propValue)
        {
            SetPropertyValue(propName, propValue);
        }

        public void SetStringProperty(string propName, string propValue)
        {
            SetPropertyValue(propName, propValue);
        }
        #endregion
    }
}
