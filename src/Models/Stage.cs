/*
 * Describes one stage: its name, the two sound IDs whose files ConstructPak replaces, whether its
 * music is Embedded in the bank, and the chosen BGM. Embedded stages go through the bank rebuild,
 * while the others get a copied .wem under both IDs.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace T7Jukebox.Models
{
    [Serializable()]
    public class Stage : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public string Name { get; set; }
        public int DefaultSoundbankID { get; set; }
        public int DefaultSoundbankID2 { get; set; }
        public bool Embedded { get; set; }

        private BGM _SelectedBGM;
        public BGM SelectedBGM
        {
            get 
            { 
                return _SelectedBGM; 
            }
            set 
            {
                // Notifies only when the reference changes, so assigning the same BGM instance
                // raises nothing.
                if (_SelectedBGM != value)
                {
                    _SelectedBGM = value;
                    OnPropertyChanged(nameof(SelectedBGM));
                }
            }
        }

        public Stage()
        {
            // Starts on the shared BGM.Default, which ConstructPak treats as no custom music.
            SelectedBGM = BGM.Default;
        }
    }
}
