/*
 * Serializable data object with a name, a counter and a creation time. It is sent as a known type
 * in IFireEventTest, and Create fills all three fields.
 */
using System;

namespace InterfaceContract
{
    [Serializable]
    public class MyObject
    {
        private DateTime   _dt;
        private string     _name;
        private int        _counter;

        public DateTime Created
        {
            get { return _dt; }
            set { _dt = value;}
        }

        public string Name
        {
            get { return this._name; }
            set { _name = value; }
        }

        public int Counter
        {
            get { return _counter;}
            set { _counter = value;}
        }

        /// <summary>
        /// Stamps local DateTime.Now, not UTC. For example, Create("a", 3) gives Name "a", Counter
        /// 3 and Created set to the call time.
        /// </summary>
        public static MyObject Create(string name, int counter)
        {
            MyObject myObj = new MyObject();
            myObj.Created = DateTime.Now;
            myObj.Name = name;
            myObj.Counter = counter;

            return myObj;
        }
    }
}
