/*
 * Declares a sink for log message strings that can also be reset.
 */
namespace ENetClient.Logging.Consumer {
	public interface IMessageConsumer {

		void Log(string message);
		void Reset();
		
	}
	
}
