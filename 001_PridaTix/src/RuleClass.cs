/*
 * Plain data holders for a rule. RuleClass keeps a name, an enabled flag, the integer codes and
 * search text of its condition block ("Если") and a list of RuleEvent actions for its result block
 * ("То"). Each RuleEvent carries its own enabled flag, an integer event code and a string value.
 * No logic is attached: every property reads and writes its field directly.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Net.Mail;

namespace PridaTix
{
    public class RuleEvent
    {
        bool enabled = true;
        /// <summary>
        /// -1 is the value when no event code is given.
        /// </summary>
        int even = -1;
        string value = "";

        // Конструктор — c аргументами.
        public RuleEvent(bool _enabled = true, int _event = -1, string _value = "")
        {
            enabled = _enabled;
            even = _event;
            value = _value;
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public int Event
        {
            get { return even; }
            set { even = value; }
        }

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }

    public class RuleClass
    {
        bool enabled = true;
        string name = "";
        // Блок Если...
        int _object = 0;
        int condition = 0;
        int searchField =  0;
        int searchKind = 0;
        string searchText = "";

        // Блок То...
        List<RuleEvent> events = new List<RuleEvent>();

        // Конструктор — c аргументами.
        public RuleClass(bool _enabled = true, string _name = "", int _object = 0, int _condition = 0, int _searchField = 0, int _searchKind = 0, string _searchText = "", List<RuleEvent> _events = null)
        {
            enabled = _enabled;
            name = _name;
            // Блок Если...
            this._object = _object;
            condition = _condition;
            searchField = _searchField;
            searchKind = _searchKind;
            searchText = _searchText;
            // Блок То...
            if (_events == null)
            {
                // A null argument gets a fresh empty list, so Events is not null after
                // construction; a passed list is kept as the same reference, so later changes made
                // through either side are visible in both.
                events = new List<RuleEvent>();
            }
            else
            {
                events = _events;
            }
        }

        public bool Enabled // свойство
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int Object
        {
            get { return _object; }
            set { _object = value; }
        }

        public int Condition
        {
            get { return condition; }
            set { condition = value; }
        }

        public int SearchField
        {
            get { return searchField; }
            set { searchField = value; }
        }

        public int SearchKind
        {
            get { return searchKind; }
            set { searchKind = value; }
        }

        public string SearchText
        {
            get { return searchText; }
            set { searchText = value; }
        }

        // Свойство лист.
        public List<RuleEvent> Events
        {
            get { return events; }
            // The setter accepts any list, including null, and replaces the stored one.
            set { events = value; }
        }
    }
}
