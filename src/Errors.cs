/*
 * Two exception types told apart only by type: one takes a message and the other carries none.
 */
using System;

namespace Xamarin.InsightsCore
{
    class InvalidInitialization : Exception
    {
        public InvalidInitialization (string message) : base(message)
        {
        }
    }

    class InsightsIsNotInitialized : Exception
    {
        public InsightsIsNotInitialized ()
        {
        }
    }
}
