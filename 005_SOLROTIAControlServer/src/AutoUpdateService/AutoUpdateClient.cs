namespace SOLROTIA.ControlServer.AutoUpdateService
{
	using System.ServiceModel;
	
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public class AutoUpdateClient : System.ServiceModel.ClientBase<IAutoUpdate>, IAutoUpdate {
    
    	/// <remarks/>
    	public AutoUpdateClient() {
    	}
    
    	/// <remarks/>
    	public AutoUpdateClient(string endpointConfigurationName) : 
    			base(endpointConfigurationName) {
    	}
    
    	/// <remarks/>
    	public AutoUpdateClient(string endpointConfigurationName, string remoteAddress) : 
    			base(endpointConfigurationName, remoteAddress) {
    	}
    
    	/// <remarks/>
    	public AutoUpdateClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
    			base(endpointConfigurationName, remoteAddress) {
    	}
    
    	/// <remarks/>
    	public AutoUpdateClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
    			base(binding, remoteAddress) {
    	}
    
    	/// <remarks/>
    	public byte[] GetUpdaterFile2() {
    	    return base.Channel.GetUpdaterFile2();
    	}

		/// <remarks/>
		public byte[] GetTrayAppUpdaterFile2(string currentVersion) {
			return base.Channel.GetTrayAppUpdaterFile2(currentVersion);
		}
	}
}
