This stand-in server cannot sign its file list: there is no signature here, so the installer refuses the list.
