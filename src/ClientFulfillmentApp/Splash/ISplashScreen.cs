/*
 * Splash screen contract: disposable, with a settable message, a progress number and a content
 * type.
 */
using System;
using System.Windows;

namespace Torritix.ClientFulfillmentApp.Splash
{
    public interface ISplashScreen : IDisposable
    {
        string Message { get; set; }
        int Progress { get; set; }
        void SetContentObject(Type objectType);
    }
}
