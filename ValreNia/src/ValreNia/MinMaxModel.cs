/*
 * Holds an integer kept between Min and Max and exposes it as text for binding: parsed text goes
 * through FieldValue, which clamps and stores it, then raises PropertyChanged for ViewText and
 * calls ValueChanged.
 */
using System;
using System.ComponentModel;

namespace ValreNia
{
  public class MinMaxModel : INotifyPropertyChanged
  {
    public Action ValueChanged { get; internal set; }
    public string ViewText {
      get { return FieldValue.ToString(); }
      set {
        // Text that is not an integer is ignored, leaving the value unchanged.
        if (int.TryParse(value, out int n)) {
          FieldValue = n;
        }
      }
    }

    int fieldValue = 0;
    public int FieldValue {
      get { return fieldValue; }
      set {
        // With Max at 100000, setting 250000 stores 100000.
        if (value > Max) {
          value = Max;
        } else if (value < Min) {
          value = Min;
        }
        // Notifications fire only on an actual change, so setting the same value again raises
        // nothing.
        if (fieldValue != value) {
          fieldValue = value;
          OnPropertyChanged("ViewText");
          ValueChanged?.Invoke();
        }
      }
    }

    int min = -100000;
    public int Min {
      get { return min; }
      set {
        min = value;
        OnPropertyChanged("Min");
      }
    }

    int max = 100000;
    public int Max {
      get { return max; }
      set {
        max = value;
        OnPropertyChanged("Max");
      }
    }


    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public MinMaxModel() {
    }
  }
}
