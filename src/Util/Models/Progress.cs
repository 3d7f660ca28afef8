/*
 * Tracks how many steps were declared and the index of the current one, raising PropertyChanged so
 * a bound view refreshes. Callers first declare every step with AddStep, which grows MaxSteps and
 * appends a description, then call Step once as each finishes. StepLabel is computed, so both
 * counter setters also raise a change for it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace T7Jukebox.Util.Models
{
    /// <summary>
    /// Step counter for UI binding. After four AddStep calls and no Step, StepLabel reads "(Step
    /// 1/4)" followed by the first description.
    /// </summary>
    public class Progress : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int currentStep;
        public int CurrentStep 
        { 
            get
            {
                return currentStep;
            } 
            set
            {
                if(value != currentStep)
                {
                    currentStep = value;
                    // Notifies only on a real change; StepLabel has no setter, so its notice is
                    // raised here.
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(CurrentStep)));
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(StepLabel)));
                }
            } 
        }
        
        private int maxSteps;
        public int MaxSteps
        {
            get
            {
                return maxSteps;
            }
            set
            {
                if(value != maxSteps)
                {
                    maxSteps = value;
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(MaxSteps)));
                    OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(StepLabel)));
                }
            }
        }
        public ObservableCollection<String> StepDescriptions { get; set; }
        public String StepLabel
        {
            get
            {
                // CurrentStep is zero-based but shown one-based, and it also indexes the
                // descriptions. After 2 Step calls of 5 declared, this reads "(Step 3/5)" plus the
                // third description.
                return $"(Step {CurrentStep + 1}/{MaxSteps}) {StepDescriptions[CurrentStep]}";
            }
        }

        public Progress()
        {
            CurrentStep = 0;
            MaxSteps = 0;
            StepDescriptions = new ObservableCollection<string>();
            // Any add to the list raises a change named StepDescriptions.
            StepDescriptions.CollectionChanged += OnCollectionChanged;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is passed through, so for collection changes it is the collection, not
            // this Progress.
            PropertyChanged?.Invoke(sender, e);
        }


        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(sender, new PropertyChangedEventArgs(nameof(StepDescriptions)));
        }

        /// <summary>
        /// ConstructPak calls this inside thread-pool tasks, so the notices are raised on those
        /// threads.
        /// </summary>
        public void Step()
        {
            CurrentStep++;
        }

        public void AddStep(String description)
        {
            MaxSteps++;
            StepDescriptions.Add(description);
        }
    }
}
