# Stand-in for android/allow-wifi.ps1, which is not in this source. A placeholder: it changes nothing.
exit 0
