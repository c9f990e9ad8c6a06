/*
 * Holds the action names, the text form of a RuleEvent, and a ScaleValue property that resizes the
 * window by a factor. The position of each name in eventslist is the event code, used both as
 * RuleEvent.Event and as the index in the Event combo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using DP_WPF.Controls;

namespace PridaTix
{
    /// <summary>
    /// Description of dlgEvent.xaml
    /// </summary>
    public partial class dlgEvent : Window
    {
        /// <summary>
        /// Sixteen entries, for codes 0 to 15; inserting or reordering entries would make existing
        /// RuleEvent.Event values name different actions.
        /// </summary>
        public static List<string> eventslist=new List<string>(){"поместить в папку","уведомление на экране","открыть письмо",
                                                                   "распечатать письмо","автоответчик",
                                                                   "переслать письмо","удалить письмо",
                                                                   "открыть в программе","извлечь вложения","сохранить контакт",
                                                                   "пометить как прочитанное","очистить папку Удалённые",
                                                                   "не сохранять письмо","перенаправить письмо","cнять с дальнейшей сортировки",
                                                                   "открыть вложения в программе"};
        
        /// <summary>
        /// Returns an empty string for a null event or an out-of-range code. When ShowValue is set
        /// and Value is non-empty, it appends the value in quotes, e.g. code 4 with Value x gives
        /// the name followed by : «x». For code 0 the Value is a folder Uid, so the folder header
        /// is read from the given mailbox's mailfolders.xml instead.
        /// </summary>
        public static string EventToString(RuleEvent @event, string _myMailBoxName, bool ShowValue=true)
        {
        	string rt="";
        	if(@event!=null)
        	if(@event.Event>=0)
        	if(@event.Event<eventslist.Count)
            {
            	rt =  App.StrToName (eventslist[@event.Event], false);
            	if(ShowValue)
            	if(!String.IsNullOrEmpty(@event.Value))
            	{
            		if(@event.Event>0)
            		rt+=": «"+@event.Value+"»";
            		else
            		{
			           	var opened_mbname=_myMailBoxName;
            			var opened_mbPath=App.MailFolderPath+opened_mbname+"\\mailfolders.xml";
            			rt+=": «" +App.ReadFldHeader(opened_mbPath,@event.Value)+"»";
            		}
            	}
            }
        	
            return rt;
        }
        
        #region WPF resolution hack
        
        /// <summary>
        /// Starting values only; the constructor overwrites both with the window's actual size
        /// before ScaleValue is applied.
        /// </summary>
        private double OrgWidth =  250;
        private double OrgHeight = 640;

        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgEvent),
            new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgEvent dlgevent = o as dlgEvent;
            if (dlgevent != null)
                return dlgevent.OnCoerceScaleValue((double)value);
            else return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgEvent dlgevent = o as dlgEvent;
            if (dlgevent != null)
                dlgevent.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 becomes 0.1, so the stored scale is never below
        /// 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook that derived classes can override.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {

        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
            	// A factor of exactly 1 changes nothing: the property, the transform and the
            	// window size all stay as they are.
            	if(value==1) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;
                // The new size is the original size times the factor, capped at the desktop size,
                // e.g. a width of 250 at 1.25 gives 312.5.
                double newWidth = OrgWidth*value;
                double newHeight = OrgHeight*value;
                if(newWidth>=App.deskWidth) newWidth=App.deskWidth;
                if(newHeight>=App.deskHeight) newHeight=App.deskHeight;
                this.Width=newWidth;
                this.Height=newHeight;
            }
        }

        #endregion
    }
}
