/* Stands in for the Prinono GMP3 device SDK's native library inposext.dll (vendor code), the simulated device's
   side: the managed stand-in (PrinonoExt.cs) hands it the last slip number of the open Z period through
   inposext_set_slip_no on Initialize and whenever a receipt is finished or a Z report taken; the payment service
   reads it with inposext_current_slip_no. Built by PrinonoExt.csproj with gcc into a shared object named
   inposext.dll, which Mono loads for [DllImport("inposext.dll")] from the program's folder. */
#define PRINONO_NO_ERROR 0
#define PRINONO_CONNECTION_ERROR 1

static unsigned int current_slip_no;
static int slip_no_known;

void inposext_set_slip_no(unsigned int no)
{
    current_slip_no = no;
    slip_no_known = 1;
}

int inposext_current_slip_no(unsigned int timeout, unsigned int *no)
{
    (void)timeout;
    *no = 0;
    if (!slip_no_known)
        return PRINONO_CONNECTION_ERROR;

    *no = current_slip_no;
    return PRINONO_NO_ERROR;
}
