using System;

namespace brabevex
{
    namespace LinMonitor
    {
        /// <summary>
        /// GPIO of the analyzer.
        /// </summary>
        public class Gpio
        {
            #region AllowedDirection

            /// <summary>
            /// Values for allowed directions.
            /// </summary>
            public enum AllowedDirection : byte
            {
                /// <summary>
                /// Each pin reports one of these, read from the device in GetInfo; they limit which
                /// Direction values the Directions setter accepts.
                /// </summary>
                INPUT = 0,          // GPIO can be used as input.
                OUTPUT = 1,         // GPIO can be used as output.
                INPUT_OUTPUT = 2,   // GPIO can be used as input and output.
            }

            #endregion

            #region Direction

            /// <summary>
            /// Values for directions.
            /// </summary>
            public enum Direction : byte
            {
                /// <summary>
                /// These values go to the device as 2-bit fields, so every value must stay within
                /// 0..3.
                /// </summary>
                INPUT = 0,              // Input.
                OUTPUT_PUSH_PULL = 1,   // Push-pull output.
                OUTPUT_OPEN_DRAIN = 2,  // Open drain output.
            }

            #endregion

            #region Level

            /// <summary>
            /// Values for levels.
            /// </summary>
            public enum Level
            {
                /// <summary>
                /// DONT_CARE marks a pin that is skipped when writing, or that cannot be reported
                /// because of its current direction.
                /// </summary>
                DONT_CARE = 0, // Don't care.
                HIGH = 1,      // High level.
                LOW = 2,       // Low level.
            }

            #endregion

            #region Constructors / Destructors

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="board">Board to use.</param>
            internal Gpio(Board board)
            {
                // GetInfo has to run before anything that uses Count, because Count is the length
                // of m_allowed_directions.
                m_board = board;
                m_async_output_cnt = 0;
                m_async_input_wait_cnt = 0;
                m_event_lock = new Object();
                GetInfo();
                // Reading Directions also fills m_directions, the cache that the other members
                // check pins against.
                m_directions = this.Directions;
                this.InputReporting = false;
            }

            #endregion

            #region Event handling

            /// <summary>
            /// Evaluates a GPIO event. 
            /// </summary>
            /// <param name="msg">Message to evaluate.</param>
            /// <returns>True if a GPIO event was handled, otherwise false.</returns>
            internal bool OnEvent(Board.ReplyMessage msg)
            {
                // The handler is picked while the lock is held but invoked after it is released,
                // so user code never runs under m_event_lock.
                EventHandler<EventArgs> handler;

                lock (m_event_lock)
                {
                    switch (msg.m_cmd)
                    {
						case Command.SET_GPIO_OUTPUTS:
							// A zero counter means no asynchronous call is waiting. Returning
							// false leaves the reply to whoever sent a synchronous request with
							// the same command.
							if (m_async_output_cnt == 0)
								return false;
							
							handler = OutputCompleted;
							m_async_output_cnt--;
							
							break;
						
						case Command.WAIT_GPIO_INPUTS:
							// Same rule as for outputs: only replies to InputWaitAsync are taken
							// here.
							if (m_async_input_wait_cnt == 0)
								return false;
							
							handler = InputWaitCompleted;
							m_async_input_wait_cnt--;
							
							break;

						// Input reports are unsolicited, so no counter is involved.
						case Command.EVENT_GPIO_INPUT_REPORT:
							
							handler = InputChanged;
							
							break;

						default:
							return false;
					}
				}

				// The message is still counted as handled when nobody is subscribed, so the
				// counter stays in step with the replies.
				if (handler == null)
                    return true;

                EventArgs ev = new EventArgs();
                ev.Error = msg.m_error;

                switch (msg.m_cmd)
                {
                    case Command.EVENT_GPIO_INPUT_REPORT:
                        if (msg.m_error == ErrorCode.OK)
                        {
                            int i;

                            Level[] inputs = new Level[this.Count];
                            lock (m_event_lock)
                            {
                                // Bit i of the first data byte is pin i, which allows at most 8
                                // pins. Pins not configured as inputs are reported as DONT_CARE.
                                for (i = 0; i < inputs.Length; i++)
                                {
                                    if (m_directions[i] == Direction.INPUT)
                                    {
                                        if ((msg.m_data[0] & (1 << i)) != 0)
                                            inputs[i] = Level.HIGH;
                                        else
                                            inputs[i] = Level.LOW;
                                    }
                                    else
                                    {
                                        inputs[i] = Level.DONT_CARE;
                                    }
                                }
                            }
                            ev.Data = inputs;
                        }
                        break;

                    default:
                        // No further data for the event.
                        break;
                }

                handler(this, ev);

                return true;
            }

            #endregion

            #region Properties

            /// <summary>
            /// Number of GPIOs.
            /// </summary>
            public int Count
            {
                // Fixed by the GET_GPIO_INFO reply at construction.
                get { return m_allowed_directions.Length; }
            }

            /// <summary>
            /// Gets the directions allowed for all GPIOs.
            /// </summary>
            public AllowedDirection[] AllowedDirections
            {
                // A copy is returned, so callers cannot change the cached table.
                get { return (AllowedDirection[])m_allowed_directions.Clone(); }
            }

            /// <summary>
            /// Event to signal input changed.
            /// </summary>
            public event EventHandler<EventArgs> InputChanged;

            /// <summary>
            /// Event to signal completion of an asynchronous output change.
            /// </summary>
            public event EventHandler<EventArgs> OutputCompleted;

            /// <summary>
            /// Event to signal completion of an asynchronous input wait.
            /// </summary>
            public event EventHandler<EventArgs> InputWaitCompleted;

			/// <summary>
			/// Get or set directions of all GPIOs.
			/// </summary>
			public Direction[] Directions
			{
				get
				{
					Board.ReplyMessage reply_msg;
					Direction[] directions = new Direction[this.Count];
					int i;

					// The reply holds 2 bits per pin in a 16-bit value. For example, 0x0009 gives
					// pin 0 = 1 (push-pull) and pin 1 = 2 (open drain).
					reply_msg = m_board.SendReceiveMessage(Command.GET_GPIO_DIRECTIONS, new byte[0], 2);

					for (i = 0; i < directions.Length; i++)
					{
						directions[i] = (Direction)((reply_msg.GetData_16(0) >> (i * 2)) & 3);
					}

					// Every read refreshes the cache that the Outputs, Inputs and wait members
					// rely on.
					m_directions = (Direction[])directions.Clone();

					return directions;
				}
				set
				{
					if (value.Length != this.Count)
						throw new ArgumentException("The argument does not match the number of GPIOs.");

					for (int i = 0; i < value.Length; i++)
					{
						// An INPUT_OUTPUT pin passes both checks. Only a pin fixed to the other
						// direction is rejected.
						if (value[i] == Direction.INPUT)
						{
							if (m_allowed_directions[i] == AllowedDirection.OUTPUT)
								throw new ArgumentException("The hardware does not support this direction.");
						}
						else
						{
							if (m_allowed_directions[i] == AllowedDirection.INPUT)
								throw new ArgumentException("The hardware does not support this direction.");
						}
					}

					// This packs the pins into 2 bits each, pin 0 lowest, and sends the result
					// little-endian. For example, {OUTPUT_PUSH_PULL, INPUT, OUTPUT_OPEN_DRAIN}
					// gives 0x0021, sent as bytes 0x21 0x00.
					UInt16 directions = 0;
					for (int i = 0; i < value.Length; i++)
						directions |= (UInt16)(((UInt16)value[i] & 0x03) << (i * 2));

					byte[] data = new byte[2];
					data[0] = (byte)directions;
					data[1] = (byte)(directions >> 8);

					m_board.SendReceiveMessage(Command.SET_GPIO_DIRECTIONS, data, 0);

					// The cache is updated only after the device call returns, so an exception
					// leaves the previous directions in place.
					m_directions = (Direction[])value.Clone();
				}
			}

			/// <summary>
			/// Sets the direction of a specific GPIO.
			/// </summary>
			/// <param name="pin">Number of the GPIO.</param>
			/// <param name="direction">Direction to set.</param>
			public void SetDirection(int pin, Direction direction)
			{
				if (pin < 0 || pin >= this.Count)
					throw new ArgumentException("The specified pin is not valid.");

				// This starts from the cached directions rather than reading them back, so only
				// the one pin changes.
				Direction[] directions = (Direction[])m_directions.Clone();
				directions[pin] = direction;
				this.Directions = directions;
			}

			/// <summary>
			/// Get or set outputs of all GPIOs.
			/// </summary>
			public Level[] Outputs
			{
				get
				{
					Board.ReplyMessage reply_msg;
					Level[] pin_data;

					reply_msg = m_board.SendReceiveMessage(Command.GET_GPIO_OUTPUTS, new byte[0], 1);

					pin_data = new Level[this.Count];
					
					for (int i = 0; i < pin_data.Length; i++)
					{
						// Direction comes from the cache, not from this reply.
						if (m_directions[i] == Direction.OUTPUT_PUSH_PULL ||
							m_directions[i] == Direction.OUTPUT_OPEN_DRAIN)
						{
							if ((reply_msg.m_data[0] & (1 << i)) != 0)
								pin_data[i] = Level.HIGH;
							else
								pin_data[i] = Level.LOW;
						}
						else
						{
							pin_data[i] = Level.DONT_CARE;
						}
					}

					return pin_data;
				}
				set
				{
					if (value.Length != this.Count)
						throw new ArgumentException("The argument does not match the number of GPIOs.");

					// data[0] is the mask of pins to drive and data[1] their levels. For example,
					// pin 0 LOW and pin 2 HIGH give mask 0x05 and levels 0x04.
					byte[] data = new byte[2];
					data[0] = 0;
					data[1] = 0;

					for (int i = 0; i < value.Length; i++)
					{
						if (value[i] != Level.DONT_CARE)
						{
							// Only pins that are actually being set are checked, so DONT_CARE is
							// allowed on input pins.
							if (m_directions[i] == Direction.INPUT)
								throw new ArgumentException("Cannot set the value of an input pin.");
							
							data[0] |= (byte)(1 << i);
							
							if (value[i] == Level.HIGH)
								data[1] |= (byte)(1 << i);
						}
					}

					m_board.SendReceiveMessage(Command.SET_GPIO_OUTPUTS, data, 0);
				}
            }

			/// <summary>
			/// Sets the output of a specific GPIO.
			/// </summary>
			/// <param name="pin">Number of the GPIO.</param>
			/// <param name="value">Output value of the GPIO.</param>
			public void SetOutput(int pin, Level value)
			{
				if (pin < 0 || pin >= this.Count)
					throw new ArgumentException("The specified pin is not valid.");

				if (value == Level.DONT_CARE)
					throw new ArgumentException("Cannot set the value to \"do not care\".");

				// Every other pin is DONT_CARE, so its mask bit stays clear and its output is left
				// untouched.
				Level[] levels = new Level[this.Count];

				for (int i = 0; i < this.Count; i++)
				{
					if (i == pin)
						levels[i] = value;
					else
						levels[i] = Level.DONT_CARE;
				}
 
				this.Outputs = levels;
			}

			/// <summary>
			/// Sets the outputs of all GPIOs asynchronously.
			/// </summary>
			/// <param name="values">Output values of all GPIOs.</param>
			/// <remarks>After setting the output, the OutputCompleted event is 
			/// invoked, independent from the success of the operation.</remarks>
			public void SetOutputAsync(Level[] values)
			{
				if (values.Length != this.Count)
					throw new ArgumentException("The argument does not match the number of GPIOs.");

				byte[] data = new byte[2];
				data[0] = 0;
				data[1] = 0;

				for (int i = 0; i < values.Length; i++)
				{
					if (values[i] != Level.DONT_CARE)
					{
						if (m_directions[i] == Direction.INPUT)
							throw new ArgumentException("Cannot set the value of an input pin.");

						data[0] |= (byte)(1 << i);

						if (values[i] == Level.HIGH)
							data[1] |= (byte)(1 << i);
					}
				}

				// The counter is raised before sending, so a reply arriving quickly already finds
				// a pending count in OnEvent.
				lock (m_event_lock)
				{
					m_async_output_cnt++;
				}
				
				m_board.SendMessage(Command.SET_GPIO_OUTPUTS, data);
			}

			/// <summary>
			/// Sets the output of a specific GPIO asynchronously.
			/// </summary>
			/// <param name="pin">Number of the GPIO.</param>
			/// <param name="value">Output value of the GPIO.</param>
			/// <remarks>After setting the output, the OutputCompleted event is 
			/// invoked, independent from the success of the operation.</remarks>
			public void SetOutputAsync(int pin, Level value)
			{
				if (pin < 0 || pin >= this.Count)
					throw new ArgumentException("The specified pin is not valid.");

				if (value == Level.DONT_CARE)
					throw new ArgumentException("Cannot set the value to \"do not care\".");

				Level[] levels = new Level[this.Count];

				for (int i = 0; i < this.Count; i++)
				{
					if (i == pin)
						levels[i] = value;
					else
						levels[i] = Level.DONT_CARE;
				}

				this.SetOutputAsync(levels);
			}

            /// <summary>
            /// Gets the inputs of all GPIOs.
            /// </summary>
            public Level[] Inputs
            {
                get
                {
                    Board.ReplyMessage reply_msg;
                    Level[] pin_data;

                    reply_msg = m_board.SendReceiveMessage(Command.GET_GPIO_INPUTS, new byte[0], 1);

                    pin_data = new Level[this.Count];
					
                    for (int i = 0; i < pin_data.Length; i++)
                    {
						// Pins that are currently outputs are reported as DONT_CARE even though
						// the reply carries a bit for them.
						if (m_directions[i] == Direction.INPUT)
						{
							if ((reply_msg.m_data[0] & (1 << i)) != 0)
								pin_data[i] = Level.HIGH;
							else
								pin_data[i] = Level.LOW;
						}
						else
						{
							pin_data[i] = Level.DONT_CARE;
						}
                    }

                    return pin_data;
                }
            }

            /// <summary>
            /// Gets or sets whether asynchronous reporting of input changes is active.
            /// </summary>
            public bool InputReporting
            {
                get
                {
                    Board.ReplyMessage reply_msg;
                    reply_msg = m_board.SendReceiveMessage(Command.GET_GPIO_INPUT_REPORTING, new byte[0], 1);

                    if (reply_msg.m_data[0] == 1)
                        return true;
                    else
                        return false;
                }
                set
                {
                    // The device receives 1 for true and 0 for false.
                    byte[] data = new byte[1];

                    if (value == true)
                        data[0] = 1;
                    else
                        data[0] = 0;

                    m_board.SendReceiveMessage(Command.SET_GPIO_INPUT_REPORTING, data, 0);
                }
            }

            /// <summary>
            /// Waits for all GPIO input changes.
            /// </summary>
            /// <param name="time">Time in [ms] to wait for changes of the GPIOs (0=disabled).</param>
            /// <param name="values">Input values to wait for.</param>
            /// <param name="match_all">True if changes of all GPIOs are required, otherwise false.</param>
            public void InputWait(UInt16 time, Level[] values, bool match_all)
            {
                if (values.Length != this.Count)
                    throw new ArgumentException("The arguments do not match the number of GPIOs.");

                Byte level_mask = 0;

                for (int i = 0; i < this.Count; i++)
                {
                    if (values[i] != Level.DONT_CARE)
                    {
						// INPUT pins are the only ones accepted. Output pins with a level other
						// than DONT_CARE throw.
						if (m_directions[i] == Direction.OUTPUT_PUSH_PULL ||
							m_directions[i] == Direction.OUTPUT_OPEN_DRAIN)
							throw new ArgumentException("Cannot wait for the value of an output pin.");

						level_mask |= (Byte)(1 << i);
                    }
                }

                // Bits are set only for HIGH, and HIGH pins are always in level_mask, so
                // level_value is a subset of the mask.
                Byte level_value = 0;
                for (int i = 0; i < values.Length; i++)
                {
					if (values[i] == Level.HIGH)
						level_value |= (Byte)(1 << i);
				}

                // The payload is time little-endian, then mask, then levels, then the match-all
                // flag. For example, 500 ms gives 0xF4 0x01.
                byte[] data = new byte[5];
                data[0] = (byte)time;
                data[1] = (byte)(time >> 8);
                data[2] = level_mask;
                data[3] = level_value;
                if (match_all)
                    data[4] = 1;
                else
                    data[4] = 0;

                // This blocks until the device replies.
                m_board.SendReceiveMessage(Command.WAIT_GPIO_INPUTS, data, 0);
            }

            /// <summary>
            /// Waits for a specific input change.
            /// </summary>
            /// <param name="pin">Number of the GPIO.</param>
            /// <param name="time">Time in [ms] to wait for changes of the GPIO (0=disabled).</param>
            /// <param name="value">Input value to wait for.</param>
            public void InputWait(UInt16 time, int pin, Level value)
            {
                Level[] levels = new Level[this.Count];

                if (pin < 0 || pin >= this.Count)
                    throw new ArgumentException("The specified pin is not valid.");

                if (value == Level.DONT_CARE)
                    throw new ArgumentException("Cannot set the value to \"do not care\".");

                for (int i = 0; i < this.Count; i++)
                {
                    if (i == pin)
                        levels[i] = value;
                    else
                        levels[i] = Level.DONT_CARE;
                }

                // With one pin selected, match_all makes no difference.
                this.InputWait(time, levels, false);
            }

            /// <summary>
            /// Waits for all GPIO input changes.
            /// </summary>
            /// <param name="time">Time in [ms] to wait for changes of the GPIOs (0=disabled).</param>
            /// <param name="values">Inputs values to wait for.</param>
            /// <param name="match_all">True if changes of all GPIOs are required, otherwise false.</param>
            /// <remarks>
            /// After receiving input changes, or a timeout, the InputWaitCompleted
            /// event is invoked.
            /// </remarks>
            public void InputWaitAsync(UInt16 time, Level[] values, bool match_all)
            {
                if (values.Length != this.Count)
                    throw new ArgumentException("The arguments do not match the number of GPIOs.");

                Byte level_mask = 0;

                for (int i = 0; i < this.Count; i++)
                {
                    if (values[i] != Level.DONT_CARE)
                    {
						if (m_directions[i] == Direction.OUTPUT_PUSH_PULL ||
							m_directions[i] == Direction.OUTPUT_OPEN_DRAIN)
							throw new ArgumentException("Cannot wait for the value of an output pin.");

						level_mask |= (Byte)(1 << i);
                    }
                }

                Byte level_value = 0;
                for (int i = 0; i < values.Length; i++)
                {
					if (values[i] == Level.HIGH)
						level_value |= (Byte)(1 << i);
				}

                byte[] data = new byte[5];
                data[0] = (byte)time;
                data[1] = (byte)(time >> 8);
                data[2] = level_mask;
                data[3] = level_value;
                if (match_all)
                    data[4] = 1;
                else
                    data[4] = 0;

                // As in SetOutputAsync, the count must be raised before the message can be
                // answered.
                lock (m_event_lock)
                {
                    m_async_input_wait_cnt++;
                }
                
                m_board.SendMessage(Command.WAIT_GPIO_INPUTS, data);
            }

			/// <summary>
			/// Waits for a specific input change.
			/// </summary>
			/// <param name="pin">Number of the GPIO.</param>
			/// <param name="time">Time in [ms] to wait for changes of the GPIO(0=disabled).</param>
			/// <param name="value">Input value to wait for.</param>
			/// <remarks>
			/// After receiving input changes, or a timeout, the InputWaitCompleted
			/// event is invoked.
			/// </remarks>
			public void InputWaitAsync(UInt16 time, int pin, Level value)
			{
				Level[] levels = new Level[this.Count];

				if (pin < 0 || pin >= this.Count)
					throw new ArgumentException("The specified pin is not valid.");

				if (value == Level.DONT_CARE)
					throw new ArgumentException("Cannot set the value to \"do not care\".");

				for (int i = 0; i < this.Count; i++)
				{
					if (i == pin)
						levels[i] = value;
					else
						levels[i] = Level.DONT_CARE;
				}

				this.InputWaitAsync(time, levels, false);
			}

            #endregion

            #region Internal functions

            private void GetInfo()
            {
                Board.ReplyMessage reply_msg;

                // This waits indefinitely for the reply. The first data byte is the pin count,
                // followed by one allowed direction per pin.
                reply_msg = m_board.SendReceiveMessage(Command.GET_GPIO_INFO, new byte[0], 1, int.MaxValue);

                m_allowed_directions = new AllowedDirection[reply_msg.m_data[0]];

                // A reply whose length does not match the stated count is rejected before anything
                // is cached.
                if (reply_msg.m_data.Length - 1 != m_allowed_directions.Length)
                    throw new Exception(String.Format("Reply received from {0} is invalid.", Board.DEVICE_NAME));

                for (int i = 0; i < m_allowed_directions.Length; i++)
                    m_allowed_directions[i] = (AllowedDirection)reply_msg.m_data[i + 1];
            }

            #endregion

            private Board m_board;
            private object m_event_lock;                  // Lock for events.
            private AllowedDirection[] m_allowed_directions;// GPIO directions allowed by hardware.
            private Direction[] m_directions;             // GPIO directions.
            private int m_async_output_cnt;           // Count pending async outputs.
            private int m_async_input_wait_cnt;       // Count pending async input waits.
        }
    }
}
