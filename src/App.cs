/*
 * Holds one App instance, created by the static constructor and reachable through Current, whose
 * protected constructor gives it a fresh State object.
 */
namespace FenveTro.Android {
    public class App {
        private static App _current;

        protected State _state;

        public static App Current {
            get {
                return _current;
            }
        }

        public State State {
            get {
                return _state;
            }
        }

        protected App() {
            _state = new State();
        }

        static App() {
            _current = new App();
        }
    }
}
