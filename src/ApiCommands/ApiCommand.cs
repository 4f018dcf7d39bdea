/*
 * Base for request handlers: it stores the emulated system and database given at construction,
 * settable only here, and leaves Dispatch to subclasses.
 */
namespace Quatezo.Emulator.ApiCommands
{
    public abstract class ApiCommand
    {
        public abstract void Dispatch(HttpServerRequest request);

        public ArmadaDatabase Database { get; private set; }
        public EmulatedSystem System { get; private set; }

        public ApiCommand(EmulatedSystem system, ArmadaDatabase database)
        {
            this.System = system;
            this.Database = database;
        }
    }
}
