/*
 * Exception raised by this code for invalid paths, project types and comparisons.
 */
namespace LorlaRex {

  using System;

  public class SOLTATROException : Exception {
    public SOLTATROException() {
    }

    public SOLTATROException(string message) : base(message) {
    }
  }
}
